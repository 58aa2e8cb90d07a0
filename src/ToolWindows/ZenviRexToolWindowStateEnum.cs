/*
 * Lists four tool window states; their order gives them the values zero through three.
 */
using System.Windows.Threading;
using Microsoft.VisualStudio.Shell.Interop;
using GalneTra.Annotations;

namespace GalneTra.ToolWindows {
    public enum ZenviRexToolWindowStateEnum {
        NotConnected,
        Connected,
        BrowserAttached,
        RecordStarted
    }
}

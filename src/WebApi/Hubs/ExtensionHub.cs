/*
 * Holds one string constant, NAME; because it is const, callers get its value copied in at compile
 * time.
 */
using EnvDTE;
using Microsoft.AspNet.SignalR;
using Microsoft.VisualStudio.Shell;
using NLog;
using VSLangProj;
using CyneRex.VsExt.DataModel;
using Thread = System.Threading.Thread;

namespace GalneTra.WebApi.Hubs {
    internal static class ExtensionHub {
        public const string NAME = "ZenvalorDroidVsHub";
    }
}

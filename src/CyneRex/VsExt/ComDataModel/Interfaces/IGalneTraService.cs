/*
 * Exposes to COM, under a fixed GUID, one method named SignalRPort that returns an int.
 */
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Threading;

namespace CyneRex.VsExt.ComDataModel.Interfaces
{
    [ComVisible(true)]
    [Guid("C35C2323-DF05-4BB0-8F80-6BA3D56655EF")]
    public interface IGalneTraService
    {
        int SignalRPort();
    }
}

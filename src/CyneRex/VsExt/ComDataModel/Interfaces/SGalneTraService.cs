using System.Runtime.InteropServices;

namespace CyneRex.VsExt.ComDataModel.Interfaces
{
    /// <summary>
    /// The service type that other components ask Visual Studio for; what they get implements
    /// <see cref="IGalneTraService"/>.
    /// </summary>
    [ComVisible(true)]
    [Guid("B3A5967A-1CBE-4551-A2FD-B3397EF07924")]
    public interface SGalneTraService
    {
    }
}

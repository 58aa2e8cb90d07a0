// Stand-in for the maker's settings library Global.SettingsManager: only what the extension calls.
using System;
using System.IO;

namespace Global.SettingsManager
{
    public static class SettingsLocation
    {
        /// <summary>
        /// The per-user settings folder of a product and major version, e.g.
        /// %APPDATA%\CyneRex\VsExt\1 on Windows, ~/.config/CyneRex/VsExt/1 under Mono on Linux.
        /// </summary>
        public static string GetSettingsLocation(Enums.Products product, int majorVersion) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyneRex", product.ToString(), majorVersion.ToString());
    }
}

namespace GalneTra.Resources
{
    using System.Resources;

    /// <summary>
    /// The strings of VSPackage.resx, which is also the package's resource (VSPackage.resources).
    /// </summary>
    internal static class VSPackage
    {
        static readonly ResourceManager ResourceManager = new ResourceManager("VSPackage", typeof(VSPackage).Assembly);

        internal static string NotConnectedToPmMsg => ResourceManager.GetString(nameof(NotConnectedToPmMsg));

        internal static string ReturnToPmCommandText => ResourceManager.GetString(nameof(ReturnToPmCommandText));

        internal static string ShowBrowserHere => ResourceManager.GetString(nameof(ShowBrowserHere));
    }
}

// Stand-in for the maker's settings library Global.SettingsManager: only what the extension calls.
namespace Global.SettingsManager
{
    public static class Enums
    {
        public enum Products
        {
            VsExt
        }
    }
}

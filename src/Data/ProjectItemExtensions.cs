namespace GalneTra.Data
{
    public static class ProjectItemExtensions
    {
        /// <summary>
        /// FileNames is 1-based: index 1 is the item's first file.
        /// </summary>
        public static ProjectItemInfo ToProjectItemInfo(this EnvDTE.ProjectItem item) =>
            new ProjectItemInfo { Name = item.Name, Path = item.FileNames[1] };

        public static ProjectItem ToProjectItem(this EnvDTE.ProjectItem item, string text) =>
            new ProjectItem { Name = item.Name, Path = item.FileNames[1], Text = text };
    }
}

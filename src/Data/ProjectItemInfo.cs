/*
 * Name and path of a project item; ToProjectItemInfo takes the path from FileNames[1].
 */
namespace GalneTra.Data
{
    public class ProjectItemInfo
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}

/*
 * A ProjectItemInfo plus the item's text, filled in by ToProjectItem.
 */
namespace GalneTra.Data
{
    public class ProjectItem : ProjectItemInfo
    {
        public string Text { get; set; }
    }
}

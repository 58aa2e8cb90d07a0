/*
 * Adds a project name to the success flag that Result carries.
 */
namespace CyneRex.VsExt.DataModel
{
    public class AttachResult : Result
    {
        public AttachResult(bool success, string projectName) : base(success)
        {
            ProjectName = projectName;
        }

        public string ProjectName { get; set; }
    }
}

/*
 * Holds only a project's name, as a settable string.
 */
namespace GalneTra.Data
{
    public class Project
    {
        public string Name { get; set; }
    }
}

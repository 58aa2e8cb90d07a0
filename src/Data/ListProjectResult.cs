/*
 * Pairs a project's items as EnvDTE lists them with those found on disk.
 */
using System.Collections.Generic;

namespace GalneTra.Data
{
    public class ListProjectResult
    {
        public List<ProjectItemInfo> EnvDteItems { get; set; }
        public List<ProjectItemInfo> FileSystemItems { get; set; }
    }
}

using System;
using System.IO;

namespace CyneRex.VsExt.DataModel
{
    public class OpenSolutionParams
    {
        /// <summary>
        /// A file path, a UNC path or a file: URI.
        /// </summary>
        public string SolutionPath { get; set; }

        /// <summary>
        /// The solution as a full local or UNC file path, the form that Solution.Open takes.
        /// </summary>
        public string SolutionUncPath()
        {
            if (Uri.TryCreate(SolutionPath, UriKind.Absolute, out Uri uri) && uri.IsFile)
            {
                return uri.LocalPath;
            }
            return Path.GetFullPath(SolutionPath);
        }
    }
}

using System;
using System.Collections.Generic;

namespace CyneRex.VsExt.DataModel
{
    /// <summary>
    /// What ProjectMaker sends to attach its browser window to the tool window.
    /// </summary>
    public class AttachParams
    {
        public IntPtr Handle { get; set; }
        public int ProcessId { get; set; }
        public string StartupProject { get; set; }
        public List<string> ZpAssemblies { get; set; }
        public string ZpAppRoot { get; set; }
        public string ZpSettingsRoot { get; set; }
        public int InstancePort { get; set; }
    }
}

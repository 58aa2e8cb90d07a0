/*
 * Carries the window handle that DetachPmBrowser pushes to hub clients.
 */
using System;

namespace CyneRex.VsExt.DataModel
{
    public class DetachParams
    {
        public IntPtr Handle { get; set; }
    }
}

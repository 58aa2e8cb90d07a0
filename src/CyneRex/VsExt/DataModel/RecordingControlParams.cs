/*
 * Recording flags that SetRecordingState pushes to clients; IsRecording may be null.
 */
namespace CyneRex.VsExt.DataModel
{
    public class RecordingControlParams
    {
        public bool? IsRecording { get; set; }
        public bool Next { get; set; }
        public bool FromBegin { get; set; }
    }
}

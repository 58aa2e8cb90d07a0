namespace CyneRex.VsExt.DataModel
{
    public class UpdateStatusParams
    {
        /// <summary>
        /// Null leaves the recording state as it is.
        /// </summary>
        public bool? IsRecording { get; set; }
        public string WarningMessage { get; set; }
    }
}

namespace CyneRex.VsExt.DataModel
{
    /// <summary>
    /// The calls the hub pushes to its clients.
    /// </summary>
    public interface IVsHubClient
    {
        void DetachPmBrowser(DetachParams detachParams);
        void RequestBrowser();
        void SetRecordingState(RecordingControlParams recordingState);
    }
}

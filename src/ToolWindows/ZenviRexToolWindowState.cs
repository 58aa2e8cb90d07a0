using System.ComponentModel;
using CyneRex.VsExt.DataModel;

namespace GalneTra.ToolWindows
{
    /// <summary>
    /// The tool window's state, shared by the window (its DataContext) and the commands.
    /// </summary>
    public class ZenviRexToolWindowState : INotifyPropertyChanged
    {
        public static ZenviRexToolWindowState Instance { get; } = new ZenviRexToolWindowState();

        public event PropertyChangedEventHandler PropertyChanged;

        public ZenviRexToolWindowStateEnum State { get; private set; }

        public bool IsNotConnected => State == ZenviRexToolWindowStateEnum.NotConnected;

        /// <summary>
        /// Connected, with no browser attached yet.
        /// </summary>
        public bool IsConnected => State == ZenviRexToolWindowStateEnum.Connected;

        /// <summary>
        /// A browser is attached, whether recording or not.
        /// </summary>
        public bool IsReturnToPmEnabled =>
            State == ZenviRexToolWindowStateEnum.BrowserAttached || State == ZenviRexToolWindowStateEnum.RecordStarted;

        public void SetState(ZenviRexToolWindowStateEnum state)
        {
            State = state;
            // An empty name tells the bindings that every property may have changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        /// <summary>
        /// Recording starts whenever ProjectMaker says so; it stops only from RecordStarted.
        /// </summary>
        public void UpdateStatus(UpdateStatusParams updateStatusParams)
        {
            if (updateStatusParams.IsRecording == true)
            {
                SetState(ZenviRexToolWindowStateEnum.RecordStarted);
            }
            else if (updateStatusParams.IsRecording == false && State == ZenviRexToolWindowStateEnum.RecordStarted)
            {
                SetState(ZenviRexToolWindowStateEnum.BrowserAttached);
            }
        }
    }
}

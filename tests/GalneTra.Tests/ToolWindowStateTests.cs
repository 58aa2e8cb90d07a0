/*
 * Checks how the shared tool window state reports IsReturnToPmEnabled for each state, and how a
 * recording flag sent through UpdateStatus moves the state.
 */
using CyneRex.VsExt.DataModel;
using GalneTra.ToolWindows;
using Xunit;
using static GalneTra.ToolWindows.ZenviRexToolWindowStateEnum;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalneTra.Tests
{
    public class ToolWindowStateTests
    {
        /// <summary>
        /// All tests share one instance, so state carries over between them, which is why parallel
        /// runs are disabled above.
        /// </summary>
        readonly ZenviRexToolWindowState _state = ZenviRexToolWindowState.Instance;

        [Theory]
        [InlineData(Connected, false)]
        [InlineData(BrowserAttached, true)]
        [InlineData(RecordStarted, true)]
        public void ReturnToPmIsEnabledOnlyWhileABrowserIsAttached(ZenviRexToolWindowStateEnum state, bool enabled)
        {
            _state.SetState(state);

            Assert.Equal(enabled, _state.IsReturnToPmEnabled);
        }

        [Theory]
        [InlineData(BrowserAttached, true, RecordStarted)]
        [InlineData(RecordStarted, false, BrowserAttached)]
        [InlineData(Connected, false, Connected)]
        [InlineData(RecordStarted, null, RecordStarted)]
        public void RecordingStatusMovesTheState(ZenviRexToolWindowStateEnum before, bool? isRecording, ZenviRexToolWindowStateEnum after)
        {
            // Set first, since the shared instance keeps the previous test's state.
            _state.SetState(before);

            // A null IsRecording leaves the state unchanged.
            _state.UpdateStatus(new UpdateStatusParams { IsRecording = isRecording });

            Assert.Equal(after, _state.State);
        }
    }
}

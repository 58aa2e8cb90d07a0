/*
 * Registers the extension's menu commands in Visual Studio and routes them: one shows the tool
 * window, one detaches the browser hosted in it, and three send recording controls through VsHub
 * when a hub instance exists. InitializeAsync must run on the UI thread and builds the single
 * instance, whose constructor ties the detach command's enabled flag to IsReturnToPmEnabled on the
 * shared tool window state. Other code updates the record button through SetRecordCommandChecked
 * and raises warnings through ShowWarning.
 */
using Microsoft.VisualStudio.Shell;
using System;
using Microsoft.VisualStudio.Shell.Interop;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft;
using Microsoft.VisualStudio;
using Task = System.Threading.Tasks.Task;
using CyneRex.VsExt.ComDataModel.Interfaces;
using NLog;
using System.Collections.Generic;
using System.ComponentModel;
using GalneTra.ToolWindows;
using GalneTra.WebApi.Hubs;
using CyneRex.VsExt.DataModel;

namespace GalneTra
{
    /// <summary>
    /// Command handler
    /// </summary>
    internal sealed class ZenviRexToolWindowCommand
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int ZENVIREXTOOLWINDOWCOMMANDID = 0x0100;
        /// <summary>
        /// Each ID is combined with CommandSet into the CommandID under which its handler is
        /// registered.
        /// </summary>
        public const int ZPRECORDCOMMANDID = 0x0110;
        public const int ZPNEXTCOMMANDID = 0x0120;
        public const int ZPFROMBEGINCOMMANDID = 0x0130;

        /// <summary>
        /// ProjectMaker command ID.
        /// </summary>
        public const int ZPPROJECTMAKERCOMMANDID = 0x140;

        private readonly AsyncPackage _package;
        private readonly OleMenuCommand _detachPmBrowserCommand;
        private readonly OleMenuCommand _recordCommand;
        private readonly OleMenuCommand _nextCommand;
        private readonly OleMenuCommand _fromBeginCommand;
        private readonly List<OleMenuCommand> _commands;

        private ZenviRexToolWindowCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));

            var menuCommandID = new CommandID(CommandSet, ZENVIREXTOOLWINDOWCOMMANDID);
            // The show-window command is a plain MenuCommand kept in no field, so its state is
            // never changed after registration.
            var menuItem = new MenuCommand(Execute, menuCommandID);
            commandService.AddCommand(menuItem);

            menuCommandID = new CommandID(CommandSet, ZPPROJECTMAKERCOMMANDID);
            _detachPmBrowserCommand = new OleMenuCommand(DetachPmBrowser, menuCommandID);
            // Only this command gets its text from resources here; the others keep their default
            // text.
            _detachPmBrowserCommand.Text = Resources.VSPackage.ReturnToPmCommandText;
            commandService.AddCommand(_detachPmBrowserCommand);

            menuCommandID = new CommandID(CommandSet, ZPRECORDCOMMANDID);
            _recordCommand = new OleMenuCommand(Record, menuCommandID);
            commandService.AddCommand(_recordCommand);

            menuCommandID = new CommandID(CommandSet, ZPNEXTCOMMANDID);
            _nextCommand = new OleMenuCommand(Next, menuCommandID);
            commandService.AddCommand(_nextCommand);

            menuCommandID = new CommandID(CommandSet, ZPFROMBEGINCOMMANDID);
            _fromBeginCommand = new OleMenuCommand(FromBegin, menuCommandID);
            commandService.AddCommand(_fromBeginCommand);

            _commands = new List<OleMenuCommand> { _detachPmBrowserCommand, _recordCommand, _nextCommand, _fromBeginCommand };

            // Any property change on the state re-runs the update, and the direct call sets the
            // initial enabled flag before the first change arrives.
            ZenviRexToolWindowState.Instance.PropertyChanged += ZenviRexToolWindowStateChanged;
            ZenviRexToolWindowStateChanged();
        }

        private void ZenviRexToolWindowStateChanged(object sender, PropertyChangedEventArgs e)
        {
            ZenviRexToolWindowStateChanged();
        }

        /// <summary>
        /// Being async void, it catches and logs every exception itself, and it sets Enabled only
        /// after moving to the UI thread, whatever thread raised PropertyChanged.
        /// </summary>
        private async void ZenviRexToolWindowStateChanged()
        {
            try
            {
                // Uses the package's disposal token, so an update during shutdown ends in the
                // logged cancellation exception.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(_package.DisposalToken);
                _detachPmBrowserCommand.Enabled = ZenviRexToolWindowState.Instance.IsReturnToPmEnabled;
            }
            catch (Exception e)
            {
                GalneTra.Logger.LogError(this, Logger, e);
            }
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static ZenviRexToolWindowCommand Instance
        {
            get;
            private set;
        }


        #region Logger
        private static readonly NLog.Logger Logger = ExtensionLog.Factory.GetCurrentClassLogger();
        #endregion

        /// <summary>
        /// Command set GUID
        /// </summary>
        public static readonly Guid CommandSet = new Guid(GalneTraPackage.GUIDGALNETRAPACKAGECMDSET);

        /// <summary>
        /// Gets the service provider from the owner package.
        /// </summary>
        private Microsoft.VisualStudio.Shell.IAsyncServiceProvider ServiceProvider
        {
            get
            {
                return this._package;
            }
        }

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        public static async Task InitializeAsync(AsyncPackage package)
        {
            // Switch to the main thread - the call to AddCommand in ZenviRexToolWindowCommand's constructor requires
            // the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);

            // The as cast yields null if the service is missing or of another type; the
            // constructor then throws ArgumentNullException and Instance stays unset.
            OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            Instance = new ZenviRexToolWindowCommand(package, commandService);
        }

        /// <summary>
        /// Shows the tool window when the menu item is clicked.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event args.</param>
        internal void Execute(object sender, EventArgs e)
        {
            Execute();
        }

        public void Execute()
        {
            ThreadHelper.ThrowIfNotOnUIThread("Execute");

            // Get the instance number 0 of this tool window. This window is single instance so this instance
            // is actually the only one.
            // The last flag is set to true so that if the tool window does not exists it will be created.
            ToolWindowPane window = this._package.FindToolWindow(typeof(ZenviRexToolWindow), 0, true);
            // With create set to true a missing window is created, so null here means creation
            // itself failed.
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException("Cannot create tool window");
            }

            // Show returns an HRESULT; a failure code becomes an exception.
            ErrorHandler.ThrowOnFailure(((IVsWindowFrame)window.Frame).Show());
        }

        /// <summary>
        /// Runs an action against the existing tool window only: unlike Execute it passes false for
        /// create, so if the window was never opened the command throws instead of creating it.
        /// </summary>
        private void CommandDecorator(System.Action<ZenviRexToolWindow> action)
        {
            ThreadHelper.ThrowIfNotOnUIThread("CommandDecorator");

            ZenviRexToolWindow window = this._package.FindToolWindow(typeof(ZenviRexToolWindow), 0, false) as ZenviRexToolWindow;
            if ((null == window) || (null == window.Frame))
            {
                throw new InvalidOperationException("Cannot find tool window");
            }

            action.Invoke(window);
        }

        private void DetachPmBrowser(object sender, EventArgs e)
        {
            CommandDecorator(w => w.DetachPmBrowser());
        }

        private void Record(object sender, EventArgs e)
        {
            // Sends the inverse of the current check state, e.g. an unchecked button sends
            // IsRecording true; the Checked flag itself changes only through
            // SetRecordCommandChecked.
            VsHub.Instance?.SetRecordingState(new RecordingControlParams { IsRecording = !_recordCommand.Checked });
        }

        private async void FromBegin(object sender, EventArgs e)
        {
            var extensionService = await _package.GetServiceAsync(typeof(SGalneTraService)) as IGalneTraService;
            // Sets only FromBegin; as with Next, the other parameters keep their defaults.
            VsHub.Instance?.SetRecordingState(new RecordingControlParams { FromBegin = true });
        }

        private void Next(object sender, EventArgs e)
        {
            VsHub.Instance?.SetRecordingState(new RecordingControlParams { Next = true });
        }

        /// <summary>
        /// A null value leaves the record button's checked state as it is.
        /// </summary>
        internal void SetRecordCommandChecked(bool? isChecked)
        {
            if (isChecked.HasValue)
            {
                _recordCommand.Checked = isChecked.Value;
            }
        }

        internal async void ShowWarning(string warningMessage)
        {
            // Null, empty or whitespace messages are dropped before any thread switch, so no box
            // is shown.
            if (string.IsNullOrWhiteSpace(warningMessage))
            {
                return;
            }

            // Moves to the UI thread for the shell message box, which stays open until the user
            // presses OK.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(_package.DisposalToken);

            VsShellUtilities.ShowMessageBox(
                this._package,
                warningMessage,
                "Warning",
                OLEMSGICON.OLEMSGICON_WARNING,
                OLEMSGBUTTON.OLEMSGBUTTON_OK,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }
    }
}

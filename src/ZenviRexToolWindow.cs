using Microsoft.VisualStudio.Shell;
using NLog;
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using GalneTra.ToolWindows;
using CyneRex.VsExt.DataModel;

namespace GalneTra
{
    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    ///
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    ///
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its 
    /// implementation of the IVsWindowPane interface.
    /// </summary>
    [Guid("8326ba5f-ef80-4ed4-8306-6ac0784449ec")]
    public class ZenviRexToolWindow : ToolWindowPane
    {
        private static readonly NLog.Logger _logger = ExtensionLog.Factory.GetCurrentClassLogger();

        /// <summary>
        /// Holds the most recently built window, set in the constructor.
        /// </summary>
        public static ZenviRexToolWindow Instance { get; private set; }
        /// <summary>
        /// Null if Content has been replaced by anything other than ZenviRexToolWindowControl,
        /// in which case the calls below throw.
        /// </summary>
        public ZenviRexToolWindowControl ZpControl => Content as ZenviRexToolWindowControl;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenviRexToolWindow"/> class.
        /// </summary>
        public ZenviRexToolWindow() : base((IServiceProvider)null)
        {
            this.Caption = "ZenvalorDroidToolWindow";

            // This is the user control hosted by the tool window; 
            // to implement your own UI in the tool window please modify the ZenviRexToolWindowControl class.
            this.ToolBar = new CommandID(ZenviRexToolWindowCommand.CommandSet,
                GalneTraPackage.ZENVIREXTOOLBAR);
            Content = new ZenviRexToolWindowControl();
            // Instance is assigned only after Content is set, so anyone reading Instance already
            // sees the control.
            Instance = this;
        }

        protected override void OnCreate()
        {
            this.LogIn(_logger);
            base.OnCreate();
        }

        public override void OnToolWindowCreated()
        {
            this.LogIn(_logger);
            base.OnToolWindowCreated();
        }

        protected override void OnClose()
        {
            this.LogIn(_logger);
            base.OnClose();
        }

        internal bool AttachPmBrowser(AttachParams attachParams)
        {
            return ZpControl.AttachPmBrowser(attachParams);
        }

        internal void ReleasePmBrowser()
        {
            ZpControl.ReleasePmBrowser();
            // The state becomes Connected here regardless of outcome, since releasing only forgets
            // the browser and does not reparent it.
            ZenviRexToolWindowState.Instance.SetState(ZenviRexToolWindowStateEnum.Connected);
        }

        internal bool DetachPmBrowser()
        {
            bool detached = ZpControl.DetachPmBrowser();
            if (detached)
            {
                // The state is changed only when the detach succeeded, so a failed detach leaves
                // the previous state in place.
                ZenviRexToolWindowState.Instance.SetState(ZenviRexToolWindowStateEnum.Connected);
            }
            return detached;
        }
    }
}

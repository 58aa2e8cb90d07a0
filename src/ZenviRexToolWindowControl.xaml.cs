/*
 * Code-behind for the tool window's WPF content: it logs the control's lifecycle events, fills two
 * text blocks from resources, uses the shared tool window state as its data context, and forwards
 * attach, detach and release of the hosted browser to its pmBrowserControl element. RequestBrowser
 * passes its routed event on to the package, which asks VsHub for a browser when a hub exists.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Shell;
using CyneRex.VsExt.DataModel;
using GalneTra.ToolWindows;
using Task = System.Threading.Tasks.Task;
using NLog;

namespace GalneTra
{
    /// <summary>
    /// Interaction logic for ZenviRexToolWindowControl.
    /// </summary>
    public partial class ZenviRexToolWindowControl : System.Windows.Controls.UserControl
    {
        #region Logger
        private static readonly NLog.Logger Logger = ExtensionLog.Factory.GetCurrentClassLogger();
        #endregion

        /// <summary>
        /// The package sets Instance as the last step of InitializeAsync, so this is null until
        /// that completes.
        /// </summary>
        private GalneTraPackage Package => GalneTraPackage.Instance;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenviRexToolWindowControl"/> class.
        /// </summary>
        public ZenviRexToolWindowControl()
        {
            // Handlers are added before InitializeComponent so that events raised while the XAML
            // loads are logged too.
            this.SizeChanged += (s, e) => GalneTra.Logger.LogEvent(this, Logger, nameof(this.SizeChanged));
            this.Initialized += (s, e) => GalneTra.Logger.LogEvent(this, Logger, nameof(this.Initialized));
            this.Loaded += (s, e) => GalneTra.Logger.LogEvent(this, Logger, nameof(this.Loaded));
            this.Unloaded += (s, e) => GalneTra.Logger.LogEvent(this, Logger, nameof(this.Unloaded));
            this.IsVisibleChanged += (s, e) => GalneTra.Logger.LogEvent(this, Logger, nameof(this.IsVisibleChanged));

            this.InitializeComponent();
            this.NotConnectedMsg.Text = GalneTra.Resources.VSPackage.NotConnectedToPmMsg;
            this.CaptureBrowserText.Text = GalneTra.Resources.VSPackage.ShowBrowserHere;
            // The same state singleton also drives the detach command's enabled flag, so the
            // control and the command read one shared state.
            this.DataContext = ZenviRexToolWindowState.Instance;
        }

        internal bool AttachPmBrowser(AttachParams attachParams)
        {
            return this.pmBrowserControl.AttachPmBrowser(attachParams);
        }

        internal bool DetachPmBrowser()
        {
            return this.pmBrowserControl.DetachPmBrowser();
        }

        internal void ReleasePmBrowser()
        {
            this.pmBrowserControl.ReleasePmBrowser();
        }

        private void RequestBrowser(object sender, RoutedEventArgs e)
        {
            this.Package.RequestBrowser();
        }
    }
}

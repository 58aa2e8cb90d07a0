using System;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using NLog.Config;
using NLog.Targets;
using NLog.Layouts;
using Task = System.Threading.Tasks.Task;
using System.Reflection;
using Global.SettingsManager;
using System.IO;
using CyneRex.VsExt.ComDataModel.Interfaces;
using System.Threading;
using NLog;
using Microsoft.VisualStudio.OLE.Interop;
using GalneTra.WebApi.Hubs;

namespace GalneTra
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the 
    /// IVsPackage interface and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell. These attributes tell the pkgdef creation
    /// utility what data to put into .pkgdef file.
    /// </para>
    /// <para>
    /// To get loaded into VS, the package must be referred by &lt;Asset Type="Microsoft.VisualStudio.VsPackage" ...&gt; in .vsixmanifest file.
    /// </para>
    /// </remarks>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration("ZenvalorDroid VisualStudio Extension", "Allow integration with ProjectMaker for ZenvalorDroid", "1.0")] // Info on this package for Help/About
    [Guid(GalneTraPackage.PACKAGEGUIDSTRING)]
    [ProvideToolWindow(typeof(ZenviRexToolWindow),
        Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Right, Window = "DocumentWell", DockedWidth = 600)]
    [ProvideService(typeof(SGalneTraService))]
    [ProvideToolWindowVisibility(typeof(ZenviRexToolWindow), "{F1536EF8-92EC-443C-9ED7-FDADF150DA82}")]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideAutoLoad(UIContextGuids80.NoSolution, PackageAutoLoadFlags.BackgroundLoad)]
    public sealed class GalneTraPackage : AsyncPackage
    {
        #region Logger
        private static NLog.Logger _logger;
        #endregion

        /// <summary>
        /// GalneTraPackage GUID string.
        /// </summary>
        public const string PACKAGEGUIDSTRING = "a5416aa0-50c0-419f-b297-f64d115c6e55";

        /// <summary>
        /// GalneTraPackage CmdSet GUID string.
        /// </summary>
        public const string GUIDGALNETRAPACKAGECMDSET = "01b202c2-3f46-404b-982e-34d78bae7e4b";

        /// <summary>
        /// Id of the toolbar available in visual studio.
        /// </summary>
        public const int ZENVIREXTOOLBAR = 0x1010;

        private WebApi.Server _server;

        private VsBridge.Bridge _bridge;
        private GalneTraService _service;

        public static GalneTraPackage Instance { get; private set; }
        public int SignalRPort => _server?.Port ?? -1;

        #region Initialization
        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to monitor for initialization cancellation, which can occur when VS is shutting down.</param>
        /// <param name="progress">A provider for progress updates.</param>
        /// <returns>A task representing the async work of package initialization, or an already completed task if there is none. Do not return null from this method.</returns>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            NlogInit();
            _logger = ExtensionLog.Factory.GetCurrentClassLogger();
            Logger.LogInfo(this, _logger, "Working in InitializeAsync");

            _bridge = new VsBridge.Bridge(this);
            await _bridge.InitializeAsync(cancellationToken, progress);

            _server = new WebApi.Server(_bridge);
            await _server.StartAsync();

            // When initialized asynchronously, the current thread may be a background thread at this point.
            // Do any initialization that requires the UI thread after switching to the UI thread.
            await ZenviRexToolWindowCommand.InitializeAsync(this);

            ((IServiceContainer)this).AddService(typeof(SGalneTraService), CreateService, true);
            Instance = this;
        }

        private object CreateService(IServiceContainer container, Type serviceType)
        {
            if (typeof(SGalneTraService) == serviceType)
            {
                _logger.Debug("GalneTraPackage.CreateService");
                return new GalneTraService(this);
            }

            return null;
        }

        internal T GetService<T>() where T:class => GetService(typeof(T)) as T;
        internal static T GetGlobalService<T>() where T : class => GetGlobalService(typeof(T)) as T;
        #endregion

        internal void RequestBrowser()
        {
            VsHub.Instance?.RequestBrowser();
        }

        internal void NlogInit()
        {
            var productInSettingsManager = Enums.Products.VsExt;
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string logsFolder = Path.Combine(SettingsLocation.GetSettingsLocation(productInSettingsManager, version.Major), "Logs");
            var config = new LoggingConfiguration();
            var fileTarget = new FileTarget("file")
            {
                FileName = Path.Combine(logsFolder, "QualaRio.log"),
                ArchiveFileName = Path.Combine(logsFolder, "QualaRio.{#}.log"),
                ArchiveEvery = FileArchivePeriod.Day,
                ArchiveAboveSize = 10000000,
                ArchiveNumbering = ArchiveNumberingMode.Rolling,
                MaxArchiveFiles = 10,
                Layout = Layout.FromString("${longdate}|${level}|T${threadid}|${message}${onexception:inner=${newline}${exception:format=tostring}}")
            };

            var consoleTarget = new ConsoleTarget("console")
            {
                Layout = Layout.FromString("${longdate}|${level}|T${threadid}|${message}${onexception:inner=${newline}${exception:format=tostring}}")
            };

            NLog.LogLevel logLevel = NLog.LogLevel.Debug;
#if TRACE
            logLevel = NLog.LogLevel.Trace;
#endif
            config.AddRule(logLevel, NLog.LogLevel.Fatal, fileTarget);
            config.AddRule(logLevel, NLog.LogLevel.Fatal, consoleTarget);
            ExtensionLog.Factory.Configuration = config;
        }
    }
}

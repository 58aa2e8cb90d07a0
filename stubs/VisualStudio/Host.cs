// Stand-in for Visual Studio, the host program: it offers the services that the Shell library and the
// package ask for, then creates, sites and starts the package as Visual Studio does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CyneRex.VsExt.ComDataModel.Interfaces;
using EnvDTE;
using GalneTra;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using COMAsyncServiceProvider = Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace VisualStudio
{
    public sealed class Host : IServiceProvider, COMAsyncServiceProvider.IAsyncServiceProvider
    {
        static readonly Guid CommandSet = new Guid(GalneTraPackage.GUIDGALNETRAPACKAGECMDSET);
        readonly MainThread _main = new MainThread();
        readonly Dte _dte = new Dte();
        readonly Dictionary<Guid, object> _services = new Dictionary<Guid, object>();
        readonly ConcurrentDictionary<Guid, IServiceProvider> _proffered = new ConcurrentDictionary<Guid, IServiceProvider>();
        TaskSchedulerService _taskScheduler;
        GalneTraPackage _package;

        Host()
        {
        }

        /// <summary>
        /// Starts the package, then opens the solution if one is given, as "devenv x.sln" does.
        /// Returns once the package has started.
        /// </summary>
        public static Host Start(string solution)
        {
            PresentationFramework.Register();
            var host = new Host();
            host._main.InvokeAsync(() => host.StartPackageAsync()).Unwrap().GetAwaiter().GetResult();
            if (solution != null)
            {
                host._main.Invoke(() => host._dte.Open(solution));
            }
            return host;
        }

        async Task<bool> StartPackageAsync()
        {
            _taskScheduler = new TaskSchedulerService(_main);
            _services[typeof(SVsTaskSchedulerService).GUID] = _taskScheduler;
            _services[typeof(SVsActivityLog).GUID] = StandIn.Create<IVsActivityLog>(new Members());
            _services[typeof(DTE).GUID] = _dte.Object;
            _services[typeof(SVsSolution).GUID] = _dte.VsSolution;
            _services[typeof(SVsUIShell).GUID] = StandIn.Create<IVsUIShell>(new Members
            {
                ["ShowMessageBox"] = a =>
                {
                    Console.WriteLine($"Message box: {a[2]}: {a[3]}");
                    a[10] = 1; // IDOK
                    return VSConstants.S_OK;
                }
            });
            _services[typeof(SProfferService).GUID] = StandIn.Create<IProfferService>(new Members
            {
                ["ProfferService"] = a =>
                {
                    _proffered[(Guid)a[0]] = (IServiceProvider)a[1];
                    a[2] = (uint)_proffered.Count;
                    return VSConstants.S_OK;
                }
            });

            ServiceProvider.CreateFromSetSite(this);
            _package = new GalneTraPackage();
            ((IVsPackage)_package).SetSite(this);
            var initialized = ((IAsyncLoadablePackageInitialize)_package).Initialize(this, null, null);
            await ((VsTask)initialized).Task;
            return true;
        }

        /// <summary>
        /// The port of the package's SignalR server, as another component finds it: through the
        /// service SGalneTraService.
        /// </summary>
        public int SignalRPort() => _main.Invoke(() =>
            (ServiceProvider.GlobalProvider.GetService(typeof(SGalneTraService)) as IGalneTraService)?.SignalRPort() ?? -1);

        /// <summary>
        /// A click on a command of the package's command set.
        /// </summary>
        public int Execute(uint commandId) => _main.Invoke(() =>
        {
            Guid commandSet = CommandSet;
            return ((IOleCommandTarget)_package).Exec(ref commandSet, commandId, 0, IntPtr.Zero, IntPtr.Zero);
        });

        /// <summary>
        /// The command's OLECMDF flags: supported, enabled, latched (checked).
        /// </summary>
        public OLECMDF QueryStatus(uint commandId) => _main.Invoke(() =>
        {
            Guid commandSet = CommandSet;
            var commands = new[] { new OLECMD { cmdID = commandId } };
            ErrorHandler.ThrowOnFailure(((IOleCommandTarget)_package).QueryStatus(ref commandSet, 1, commands, IntPtr.Zero));
            return (OLECMDF)commands[0].cmdf;
        });

        public void OpenDocument(string path) => _main.Invoke(() =>
        {
            _dte.OpenDocument(path);
            return true;
        });

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            if (_proffered.TryGetValue(guidService, out IServiceProvider provider))
            {
                return provider.QueryService(ref guidService, ref riid, out ppvObject);
            }
            if (!_services.TryGetValue(guidService, out object service))
            {
                return VSConstants.E_NOINTERFACE;
            }
            ppvObject = Marshal.GetIUnknownForObject(service);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Unlike QueryService, this looks only at the host's own services and not at those
        /// proffered through ProfferService. An unknown GUID gives a completed task whose result is
        /// null.
        /// </summary>
        public IVsTask QueryServiceAsync(ref Guid guidService)
        {
            _services.TryGetValue(guidService, out object service);
            return new VsTask(_taskScheduler, Task.FromResult(service), 0, null);
        }
    }
}

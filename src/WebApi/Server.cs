/*
 * Hosts the extension's SignalR web API on a loopback address using OWIN over HttpListener.
 * StartAsync runs the host on its own background thread and waits for it to report back, after
 * which Port holds the bound port or -1. Start walks ports upward from a base until one binds, and
 * gives up early on failures it treats as final. The Bridge passed in is kept in a static
 * property, so the bridge of the last constructed server is the one visible there.
 */
using Microsoft.Owin.Hosting;
using NLog;
using Owin;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using GalneTra.VsBridge;

namespace GalneTra.WebApi
{
    class Server
    {
        #region Logger
        private static readonly NLog.Logger _logger = ExtensionLog.Factory.GetCurrentClassLogger();
        #endregion

        const int MaxPortAttempts = 100;

        const int ErrorAccessDenied = 5;

        internal static Bridge Bridge { get; private set; }

        private AutoResetEvent _serverStarted = new AutoResetEvent(false);

        private Thread _serverThread;

        public int Port = -1;

        public Server(Bridge bridge)
        {
            Bridge = bridge;
        }

        public async Task StartAsync()
        {
            _serverThread = new Thread(() =>
            {
                try
                {
                    this.Port = Start("127.0.0.254", 5150);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Unable to start API: " + e.Message);
                }
                finally
                {
                    // Set in finally so that the wait in StartAsync ends whether the host started,
                    // found no port, or threw.
                    _serverStarted.Set();
                }
            })
            {
                Name = "SignalRThread",
                IsBackground = true
            };

            _serverThread.Start();
            // WaitOne blocks, so it runs on a pool thread and the caller's thread stays free while
            // awaiting.
            await Task.Run(() => _serverStarted.WaitOne());
        }

        private int Start(string address, int startPort)
        {
            const string correctServerFactory = "Microsoft.Owin.Host.HttpListener.OwinServerFactory";
            string correctServerFactoryFull = typeof(Microsoft.Owin.Host.HttpListener.OwinServerFactory).AssemblyQualifiedName;
            System.Diagnostics.Debug.Assert(correctServerFactory == typeof(Microsoft.Owin.Host.HttpListener.OwinServerFactory).FullName);
            // With startPort 5150 this tries 5150 through 5249; the 0xffff bound only matters for
            // bases near the top of the port range.
            for (int port = startPort; port < startPort + MaxPortAttempts && port < 0xffff; port++)
            {
                string connection = $"http://{address}:{port}"; // Use the connection parameters address & port to specify your server connection point

                try
                {
                    StartOptions so = new StartOptions(connection)
                    {
                        ServerFactory = correctServerFactoryFull // To use Microsoft.Owin.Server.HttpListener, server factory should be set to Microsoft.Owin.Host.HttpListener.OwinServerFactory
                    };

                    Startup startup = new Startup();

                    WebApp.Start(so, startup.Configuration);
                    _logger.Info("Start API at " + connection);
                    return port;
                }
                catch (Exception e)
                {
                    Exception ie = e.InnerException ?? e;
                    // Access denied, or any failure that is not an HttpListenerException, is
                    // treated as final and ends the search with -1; other listener errors move on
                    // to the next port.
                    if (!(ie is HttpListenerException httpListenerException) || httpListenerException.ErrorCode == ErrorAccessDenied)
                    {
                        _logger.Error(ie, "Unable to start API at " + connection + ": " + ie.Message);
                        return -1;
                    }

                    _logger.Warn("Unable to start API at " + connection + ": " + ie.Message);
                }
            }

            _logger.Error($"No free port for the API at {address} in {MaxPortAttempts} attempts from {startPort}");
            return -1;
        }
    }
}

/*
 * Configures the OWIN pipeline that Server passes to WebApp.Start: a CORS check by origin, then
 * SignalR hubs with detailed errors, then a log line naming every hub found. The CORS step is
 * registered before MapSignalR, so hub requests pass through it first.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Cors;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin.Cors;
using NLog;
using Owin;

namespace GalneTra.WebApi
{
    public class Startup
    {
        #region Logger
        private static readonly NLog.Logger _logger = ExtensionLog.Factory.GetCurrentClassLogger();
        #endregion

        public void Configuration(IAppBuilder app)
        {
            // Only pages served from this machine may call the hub from another origin; a page from
            // anywhere else gets no CORS answer, so its browser keeps it from the hub.
            app.UseCors(new CorsOptions
            {
                PolicyProvider = new CorsPolicyProvider
                {
                    PolicyResolver = request => Task.FromResult(Uri.TryCreate(request.Headers["Origin"], UriKind.Absolute, out Uri origin) && origin.IsLoopback
                        ? new CorsPolicy { AllowAnyOrigin = true, AllowAnyHeader = true, AllowAnyMethod = true, SupportsCredentials = true }
                        : null)
                }
            });

            var hubConfiguration = new Microsoft.AspNet.SignalR.HubConfiguration { EnableDetailedErrors = true };
            app.MapSignalR(hubConfiguration);
            LogHubs(hubConfiguration);
        }

        private void LogHubs(Microsoft.AspNet.SignalR.HubConfiguration hubConfiguration)
        {
            // Enumeration failures are logged and swallowed; an exception here would escape
            // Configuration into WebApp.Start, which Server treats as a final startup failure.
            try
            {
                var hubs = hubConfiguration.Resolver.Resolve<Microsoft.AspNet.SignalR.Hubs.IHubManager>().GetHubs();
                _logger.Info("SignalR hubs: " + string.Join(", ", hubs.Select(h => h.Name + " (" + h.HubType.Assembly.GetName().Name + ")")));
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Unable to enumerate the SignalR hubs: " + ex.Message);
            }
        }
    }
}

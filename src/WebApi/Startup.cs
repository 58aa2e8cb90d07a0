using System.Linq;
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
            app.UseCors(CorsOptions.AllowAll);

            var hubConfiguration = new Microsoft.AspNet.SignalR.HubConfiguration { EnableDetailedErrors = true };
            app.MapSignalR(hubConfiguration);
            LogHubs(hubConfiguration);
        }

        private void LogHubs(Microsoft.AspNet.SignalR.HubConfiguration hubConfiguration)
        {
            try
            {
                var hubs = hubConfiguration.Resolver.Resolve<Microsoft.AspNet.SignalR.Hubs.IHubManager>().GetHubs();
                _logger.Info("SignalR hubs: " + string.Join(", ", hubs.Select(h => h.Name + " (" + h.HubType.Assembly.GetName().Name + ")")));
                return;
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Unable to enumerate the SignalR hubs: " + ex.Message);
                return;
            }
        }
    }
}

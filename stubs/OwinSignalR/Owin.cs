// Stand-in for the OWIN self-host (Owin, Microsoft.Owin.Hosting, Microsoft.Owin.Host.HttpListener,
// Microsoft.Owin.Cors), which no registry serves here: only what the extension calls.
using System;
using System.Collections.Generic;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Host.HttpListener;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class AppBuilderExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            app.Properties[nameof(CorsOptions)] = options;
            return app;
        }

        public static IAppBuilder MapSignalR(this IAppBuilder app, HubConfiguration configuration)
        {
            app.Properties[nameof(HubConfiguration)] = configuration;
            return app;
        }
    }
}

namespace Microsoft.Owin.Cors
{
    /// <summary>
    /// Any origin, header and method, with credentials.
    /// </summary>
    public class CorsOptions
    {
        public static CorsOptions AllowAll { get; } = new CorsOptions();
    }
}

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public StartOptions(string url)
        {
            Url = url;
        }

        public string Url { get; }

        /// <summary>
        /// Only the HttpListener server exists here, so every name gets it.
        /// </summary>
        public string ServerFactory { get; set; }
    }

    public static class WebApp
    {
        /// <summary>
        /// Throws HttpListenerException when the address can't be listened on.
        /// </summary>
        public static IDisposable Start(StartOptions options, Action<global::Owin.IAppBuilder> startup)
        {
            var app = new AppBuilder();
            startup(app);
            return new OwinServerFactory().Create(app, options.Url);
        }

        class AppBuilder : global::Owin.IAppBuilder
        {
            public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        }
    }
}

namespace Microsoft.Owin.Host.HttpListener
{
    public class OwinServerFactory
    {
        internal IDisposable Create(global::Owin.IAppBuilder app, string url)
        {
            app.Properties.TryGetValue(nameof(HubConfiguration), out object configuration);
            var server = new LongPollingServer((HubConfiguration)configuration, app.Properties.ContainsKey(nameof(CorsOptions)));
            server.Start(url);
            return server;
        }
    }
}

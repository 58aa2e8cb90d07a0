// Stand-in for the OWIN self-host (Owin, Microsoft.Owin.Hosting, Microsoft.Owin.Host.HttpListener,
// Microsoft.Owin.Cors with System.Web.Cors), which no registry serves here: only what the extension calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Cors;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin;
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
            // Unlike the real UseCors, which adds CORS middleware to the pipeline, this stub only
            // stores the options under their type's name for OwinServerFactory.Create to read.
            app.Properties[nameof(CorsOptions)] = options;
            return app;
        }

        public static IAppBuilder MapSignalR(this IAppBuilder app, HubConfiguration configuration)
        {
            // The real MapSignalR maps the hubs under /signalr; here the configuration is only
            // stored, and a second call replaces the first.
            app.Properties[nameof(HubConfiguration)] = configuration;
            return app;
        }
    }
}

namespace Microsoft.Owin
{
    public interface IOwinRequest
    {
        IHeaderDictionary Headers { get; }
    }

    public interface IHeaderDictionary
    {
        string this[string key] { get; }
    }
}

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public CorsPolicyProvider PolicyProvider { get; set; }
    }

    public class CorsPolicyProvider
    {
        /// <summary>
        /// The policy for a request, or null to answer it with no CORS headers.
        /// </summary>
        public Func<IOwinRequest, Task<CorsPolicy>> PolicyResolver { get; set; }
    }
}

namespace System.Web.Cors
{
    public class CorsPolicy
    {
        public bool AllowAnyOrigin { get; set; }

        public bool AllowAnyHeader { get; set; }

        public bool AllowAnyMethod { get; set; }

        public bool SupportsCredentials { get; set; }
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
            app.Properties.TryGetValue(nameof(CorsOptions), out object cors);
            var server = new LongPollingServer((HubConfiguration)configuration, (CorsOptions)cors);
            server.Start(url);
            return server;
        }
    }
}

// Stand-in for the SignalR 2 server's hub types (Microsoft.AspNet.SignalR, .Hubs), which no registry
// serves here: only what the extension calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR
{
    public class HubConfiguration
    {
        /// <summary>
        /// When false, a client sees a general message instead of the hub method's exception.
        /// </summary>
        public bool EnableDetailedErrors { get; set; }

        public DefaultDependencyResolver Resolver { get; } = new DefaultDependencyResolver();
    }

    public class DefaultDependencyResolver
    {
        readonly Dictionary<Type, object> _services = new Dictionary<Type, object>
        {
            { typeof(IHubManager), new DefaultHubManager() }
        };

        public T Resolve<T>() => _services.TryGetValue(typeof(T), out object service) ? (T)service : default(T);
    }

    /// <summary>
    /// A new instance serves each call and each connection event.
    /// </summary>
    public abstract class Hub
    {
        public virtual Task OnConnected() => Task.CompletedTask;

        public virtual Task OnDisconnected(bool stopCalled) => Task.CompletedTask;

        public virtual Task OnReconnected() => Task.CompletedTask;

        /// <param name="sendToAll">Pushes a call of this hub (method name, arguments) to every client.</param>
        internal abstract void Initialize(Action<string, object[]> sendToAll);
    }

    public abstract class Hub<T> : Hub where T : class
    {
        public HubConnectionContext<T> Clients { get; private set; }

        internal override void Initialize(Action<string, object[]> sendToAll)
        {
            T all = DispatchProxy.Create<T, ClientProxy>();
            ((ClientProxy)(object)all).SendToAll = sendToAll;
            Clients = new HubConnectionContext<T>(all);
        }
    }

    /// <summary>
    /// Turns each call on the client interface into a push to the clients.
    /// </summary>
    public class ClientProxy : DispatchProxy
    {
        internal Action<string, object[]> SendToAll;

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            SendToAll(targetMethod.Name, args);
            return null;
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string hubName)
        {
            HubName = hubName;
        }

        public string HubName { get; }
    }

    public class HubConnectionContext<T>
    {
        internal HubConnectionContext(T all)
        {
            All = all;
        }

        public T All { get; }
    }

    public class HubDescriptor
    {
        public string Name { get; set; }
        public Type HubType { get; set; }
    }

    public interface IHubManager
    {
        IEnumerable<HubDescriptor> GetHubs();
    }

    /// <summary>
    /// Finds the hubs in the loaded assemblies that reference this one, once.
    /// </summary>
    class DefaultHubManager : IHubManager
    {
        readonly Lazy<List<HubDescriptor>> _hubs = new Lazy<List<HubDescriptor>>(() =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == typeof(Hub).Assembly.GetName().Name))
                .SelectMany(LoadableTypes)
                .Where(t => t.IsPublic && typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => new HubDescriptor { Name = t.GetCustomAttribute<HubNameAttribute>()?.HubName ?? t.Name, HubType = t })
                .ToList());

        public IEnumerable<HubDescriptor> GetHubs() => _hubs.Value;

        /// <summary>
        /// The types of an assembly that load; some may not, where a dependency is missing.
        /// </summary>
        static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}

// Stand-in for the SignalR 2 server's HTTP transport, which no registry serves here: the hubs over
// HttpListener with the long-polling transport, as the SignalR 2 clients speak it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Cors;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    sealed class LongPollingServer : IDisposable
    {
        /// <summary>
        /// A poll is held at most this long; clients give up on a request after about 100 s.
        /// </summary>
        static readonly TimeSpan PollHold = TimeSpan.FromSeconds(50);

        /// <summary>
        /// A connection that stops polling for this long is disconnected.
        /// </summary>
        static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(30);

        readonly HttpListener _listener = new HttpListener();
        readonly HubConfiguration _configuration;
        readonly CorsOptions _cors;
        readonly List<HubDescriptor> _hubs;
        readonly ConcurrentDictionary<string, Connection> _connections = new ConcurrentDictionary<string, Connection>();
        readonly JsonSerializer _serializer = JsonSerializer.CreateDefault();
        Timer _sweeper;

        public LongPollingServer(HubConfiguration configuration, CorsOptions cors)
        {
            _configuration = configuration ?? new HubConfiguration();
            _cors = cors;
            _hubs = _configuration.Resolver.Resolve<IHubManager>().GetHubs().ToList();
        }

        public void Start(string url)
        {
            _listener.Prefixes.Add(url.TrimEnd('/') + "/");
            try
            {
                _listener.Start();
            }
            catch (SocketException e)
            {
                // Mono reports a busy port as a SocketException; the host on Windows reports it
                // as an HttpListenerException, and its callers expect that.
                _listener.Close();
                throw new HttpListenerException(e.ErrorCode, e.Message);
            }
            _sweeper = new Timer(_ => Sweep(), null, 5000, 5000);
            Task.Run(AcceptAsync);
        }

        public void Dispose()
        {
            _sweeper?.Dispose();
            _listener.Close();
        }

        async Task AcceptAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        async Task HandleAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string origin = request.Headers["Origin"];
                var policy = _cors == null || origin == null ? null : await _cors.PolicyProvider.PolicyResolver(new OwinRequest(request));
                // Only AllowAnyOrigin opens the request here: an origin listed in the policy's
                // Origins gets no Access-Control-Allow-Origin header, whereas the
                // Microsoft.Owin.Cors middleware allows it.
                if (policy != null && policy.AllowAnyOrigin)
                {
                    response.AddHeader("Access-Control-Allow-Origin", policy.SupportsCredentials ? origin : "*");
                    if (policy.SupportsCredentials)
                    {
                        response.AddHeader("Access-Control-Allow-Credentials", "true");
                    }
                }
                if (request.HttpMethod == "OPTIONS")
                {
                    // Likewise, only AllowAnyMethod and AllowAnyHeader count here: the Methods and
                    // Headers the policy lists are not sent back, unlike in the CORS middleware.
                    if (policy != null && policy.AllowAnyMethod)
                    {
                        response.AddHeader("Access-Control-Allow-Methods", request.Headers["Access-Control-Request-Method"] ?? "GET, POST");
                    }
                    if (policy != null && policy.AllowAnyHeader)
                    {
                        response.AddHeader("Access-Control-Allow-Headers", request.Headers["Access-Control-Request-Headers"] ?? "Content-Type");
                    }
                    response.StatusCode = 204;
                    return;
                }

                const string root = "/signalr/";
                string path = request.Url.AbsolutePath;
                string answer = path.StartsWith(root) ? await AnswerAsync(path.Substring(root.Length), request) : null;
                if (answer == null)
                {
                    response.StatusCode = 400;
                    return;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                response.ContentType = "application/json; charset=UTF-8";
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>
        /// The answer to one request of the protocol, or null for a request it refuses.
        /// </summary>
        async Task<string> AnswerAsync(string action, HttpListenerRequest request)
        {
            var query = request.QueryString;
            if (action == "negotiate")
            {
                // The token is the bare connection id, whereas SignalR protects its token and
                // joins the id with the user's name. A null KeepAliveTimeout means the client runs
                // no keep-alive check, where SignalR reports 20 s by default. ProtocolVersion is
                // always 1.5, whatever clientProtocol the query asks for, whereas SignalR answers
                // with the client's version where it supports it.
                string id = Guid.NewGuid().ToString();
                return Json(new
                {
                    Url = "/signalr",
                    ConnectionToken = id,
                    ConnectionId = id,
                    KeepAliveTimeout = (double?)null,
                    DisconnectTimeout = DisconnectTimeout.TotalSeconds,
                    ConnectionTimeout = 110.0,
                    TryWebSockets = false,
                    ProtocolVersion = "1.5",
                    TransportConnectTimeout = 5.0,
                    LongPollDelay = 0.0
                });
            }
            // Only long polling is served; refusing the others at once makes the client move on.
            if (query["transport"] != "longPolling")
            {
                return null;
            }

            string token = query["connectionToken"];
            Connection connection;
            switch (action)
            {
                case "connect":
                    connection = new Connection(FindHubs(query["connectionData"]));
                    _connections[token] = connection;
                    await RaiseAsync(connection, hub => hub.OnConnected());
                    return Json(new { C = connection.Cursor, S = 1, M = new object[0] });
                case "start":
                    return Json(new { Response = "started" });
                case "reconnect":
                    connection = _connections.GetOrAdd(token, t => new Connection(FindHubs(query["connectionData"])));
                    await RaiseAsync(connection, hub => hub.OnReconnected());
                    return await connection.ReceiveAsync(query["messageId"], PollHold);
                case "poll":
                    // A connection that has ended, as by an abort that overtook this poll, is told so at once.
                    return _connections.TryGetValue(token, out connection)
                        ? await connection.ReceiveAsync(query["messageId"], PollHold)
                        : Json(new { D = 1 });
                case "send":
                    string body;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        body = await reader.ReadToEndAsync();
                    }
                    string data = body.Split('&').Select(p => p.Split(new[] { '=' }, 2))
                        .Where(p => p[0] == "data" && p.Length == 2).Select(p => WebUtility.UrlDecode(p[1])).FirstOrDefault();
                    return data == null ? null : (await InvokeAsync(JObject.Parse(data))).ToString(Formatting.None);
                case "abort":
                    await DisconnectAsync(token, true);
                    return string.Empty;
            }
            return null;
        }

        string Json(object value) => JsonConvert.SerializeObject(value);

        HubDescriptor FindHub(string name) =>
            _hubs.FirstOrDefault(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The hubs named in connectionData, a JSON list such as [{"name":"MyHub"}].
        /// </summary>
        List<HubDescriptor> FindHubs(string connectionData) =>
            JArray.Parse(connectionData ?? "[]")
                .Select(h => FindHub((string)((JObject)h).GetValue("name", StringComparison.OrdinalIgnoreCase)))
                .Where(h => h != null)
                .ToList();

        Hub CreateHub(HubDescriptor descriptor)
        {
            var hub = (Hub)Activator.CreateInstance(descriptor.HubType);
            hub.Initialize((method, args) => SendToAll(descriptor, method, args));
            return hub;
        }

        /// <summary>
        /// Ends a connection, if it is still there, and tells its hubs.
        /// </summary>
        async Task DisconnectAsync(string token, bool stopCalled)
        {
            if (_connections.TryRemove(token, out Connection connection))
            {
                connection.Abort();
                await RaiseAsync(connection, hub => hub.OnDisconnected(stopCalled));
            }
        }

        async Task RaiseAsync(Connection connection, Func<Hub, Task> connectionEvent)
        {
            foreach (var descriptor in connection.Hubs)
            {
                await connectionEvent(CreateHub(descriptor));
            }
        }

        void SendToAll(HubDescriptor descriptor, string method, object[] args)
        {
            var message = new JObject
            {
                ["H"] = descriptor.Name,
                ["M"] = method,
                ["A"] = new JArray(args.Select(a => a == null ? JValue.CreateNull() : JToken.FromObject(a, _serializer)))
            };
            foreach (var connection in _connections.Values.Where(c => c.Hubs.Contains(descriptor)))
            {
                connection.Add(message);
            }
        }

        /// <summary>
        /// Runs a hub method that a client sent, {"H":hub,"M":method,"A":[args],"I":id}, to its end.
        /// </summary>
        async Task<JObject> InvokeAsync(JObject invocation)
        {
            // Client state sent as "S" is neither read nor returned, whereas SignalR carries it
            // back in the reply.
            var reply = new JObject { ["I"] = invocation["I"] };
            string hubName = (string)invocation["H"];
            string methodName = (string)invocation["M"];
            try
            {
                var descriptor = FindHub(hubName) ?? throw new InvalidOperationException($"'{hubName}' Hub could not be resolved.");
                var args = (JArray)invocation["A"] ?? new JArray();
                var method = descriptor.HubType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => string.Equals(m.Name, methodName, StringComparison.OrdinalIgnoreCase)
                        && !m.IsSpecialName
                        && m.GetBaseDefinition().DeclaringType != typeof(object)
                        && m.GetBaseDefinition().DeclaringType.Assembly != typeof(Hub).Assembly
                        && m.GetParameters().Length == args.Count)
                    ?? throw new InvalidOperationException($"'{methodName}' method could not be resolved on '{hubName}' with {args.Count} arguments.");
                object[] parameters = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType, _serializer)).ToArray();

                object result = method.Invoke(CreateHub(descriptor), parameters);
                if (result is Task task)
                {
                    await task;
                    result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
                }
                if (method.ReturnType != typeof(void) && method.ReturnType != typeof(Task))
                {
                    reply["R"] = result == null ? JValue.CreateNull() : JToken.FromObject(result, _serializer);
                }
            }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null)
                {
                    e = e.InnerException;
                }
                reply["E"] = _configuration.EnableDetailedErrors ? e.Message : $"There was an error invoking Hub method '{hubName}.{methodName}'.";
            }
            return reply;
        }

        /// <summary>
        /// Disconnects the connections that have stopped polling.
        /// </summary>
        void Sweep()
        {
            foreach (var pair in _connections.Where(p => p.Value.IsIdleFor(DisconnectTimeout)).ToList())
            {
                DisconnectAsync(pair.Key, false).ContinueWith(t => t.Exception);
            }
        }

        /// <summary>
        /// The request as the CORS policy resolver sees it.
        /// </summary>
        sealed class OwinRequest : IOwinRequest, IHeaderDictionary
        {
            readonly HttpListenerRequest _request;

            public OwinRequest(HttpListenerRequest request)
            {
                _request = request;
            }

            public IHeaderDictionary Headers => this;

            public string this[string key] => _request.Headers[key];
        }

        /// <summary>
        /// A client's connection: the hubs it uses and the messages it has not acknowledged yet.
        /// </summary>
        sealed class Connection
        {
            /// <summary>
            /// Cursors carry this run's mark, so a cursor from an earlier run acknowledges nothing.
            /// </summary>
            static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8) + "-";

            readonly object _lock = new object();
            readonly List<KeyValuePair<long, JObject>> _pending = new List<KeyValuePair<long, JObject>>();
            long _sequence;
            int _polls;
            DateTime _lastSeen = DateTime.UtcNow;
            bool _aborted;
            TaskCompletionSource<bool> _signal = NewSignal();

            public Connection(List<HubDescriptor> hubs)
            {
                Hubs = hubs;
            }

            public List<HubDescriptor> Hubs { get; }

            public string Cursor
            {
                get
                {
                    lock (_lock)
                    {
                        return Run + _sequence;
                    }
                }
            }

            static TaskCompletionSource<bool> NewSignal() => new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            public void Add(JObject message)
            {
                lock (_lock)
                {
                    _pending.Add(new KeyValuePair<long, JObject>(++_sequence, message));
                    _signal.TrySetResult(true);
                }
            }

            public void Abort()
            {
                lock (_lock)
                {
                    _aborted = true;
                    _signal.TrySetResult(true);
                }
            }

            public bool IsIdleFor(TimeSpan timeout)
            {
                lock (_lock)
                {
                    return _polls == 0 && DateTime.UtcNow - _lastSeen > timeout;
                }
            }

            /// <summary>
            /// Acknowledges the messages up to the cursor, then answers with the others, waiting
            /// up to the hold time for one to come.
            /// </summary>
            public async Task<string> ReceiveAsync(string cursor, TimeSpan hold)
            {
                Task signal;
                lock (_lock)
                {
                    if (cursor != null && cursor.StartsWith(Run) && long.TryParse(cursor.Substring(Run.Length), out long acknowledged))
                    {
                        _pending.RemoveAll(m => m.Key <= acknowledged);
                    }
                    _polls++;
                    signal = _pending.Count > 0 || _aborted ? Task.CompletedTask : _signal.Task;
                }
                await Task.WhenAny(signal, Task.Delay(hold));
                lock (_lock)
                {
                    _polls--;
                    _lastSeen = DateTime.UtcNow;
                    if (_signal.Task.IsCompleted)
                    {
                        _signal = NewSignal();
                    }
                    if (_aborted)
                    {
                        return new JObject { ["D"] = 1 }.ToString(Formatting.None);
                    }
                    return new JObject { ["C"] = Run + _sequence, ["M"] = new JArray(_pending.Select(m => m.Value)) }.ToString(Formatting.None);
                }
            }
        }
    }
}

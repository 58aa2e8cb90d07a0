using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using VisualStudio;
using Xunit;

namespace GalneTra.Tests
{
    /// <summary>
    /// One package for all the tests, started by the Visual Studio stand-in over a solution in a
    /// temporary folder, with the server's first port taken by someone else.
    /// </summary>
    public sealed class PackageFixture : IDisposable
    {
        public const int FirstPort = 5150;
        readonly StringBuilder _output = new StringBuilder();
        readonly TcpListener _firstPortTaken = new TcpListener(IPAddress.Parse("127.0.0.254"), FirstPort);

        public PackageFixture()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "App"));
            Directory.CreateDirectory(Path.Combine(Folder, "Lib", "Properties"));
            File.WriteAllText(Path.Combine(Folder, "App", "App.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\" />");
            File.WriteAllText(Path.Combine(Folder, "Lib", "Lib.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\" />");
            File.WriteAllText(Path.Combine(Folder, "Lib", "Class1.cs"), "");
            File.WriteAllText(Path.Combine(Folder, "Lib", "Properties", "AssemblyInfo.cs"), "");
            Solution = WriteSolution("Demo.sln", "App", "Lib");
            Console.SetOut(TextWriter.Synchronized(new StringWriter(_output)));
            _firstPortTaken.Start();
            Host = Host.Start(Solution);
            Port = Host.SignalRPort();
        }

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "GalneTra.Tests." + Guid.NewGuid().ToString("N"));

        public string Solution { get; }

        public Host Host { get; }

        public int Port { get; }

        /// <summary>
        /// A solution of projects, each in its own folder.
        /// </summary>
        public string WriteSolution(string name, params string[] projects)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllLines(path, projects.SelectMany(p => new[]
            {
                $"Project(\"{{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}}\") = \"{p}\", \"{p}\\{p}.csproj\", \"{{{Guid.NewGuid()}}}\"",
                "EndProject"
            }));
            return path;
        }

        /// <summary>
        /// Waits for the host to print a line that has the text, and gives what it printed up to there.
        /// </summary>
        public string WaitForOutput(string text)
        {
            for (int i = 0; i < 100; i++)
            {
                string output = _output.ToString();
                if (output.Contains(text))
                {
                    return output;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException($"The host printed no '{text}'");
        }

        public void Dispose()
        {
            _firstPortTaken.Stop();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// A ProjectMaker-like client of the hub, on the real SignalR 2 client.
    /// </summary>
    public sealed class Client : IDisposable
    {
        readonly BlockingCollection<(string Method, IList<JToken> Args)> _received = new BlockingCollection<(string, IList<JToken>)>();

        public Client(int port)
        {
            Connection = new HubConnection($"http://127.0.0.254:{port}/");
            Hub = Connection.CreateHubProxy("NortaRiaVsHub");
            foreach (string method in new[] { "RequestBrowser", "DetachPmBrowser", "SetRecordingState" })
            {
                Hub.Subscribe(method).Received += args => _received.Add((method, args));
            }
            Connection.Start().Wait();
        }

        public HubConnection Connection { get; }

        public IHubProxy Hub { get; }

        public T Invoke<T>(string method, params object[] args) => Hub.Invoke<T>(method, args).GetAwaiter().GetResult();

        /// <summary>
        /// The arguments of the next call that the hub pushed to this client, which must be of the method.
        /// </summary>
        public IList<JToken> Next(string method)
        {
            Assert.True(_received.TryTake(out var call, TimeSpan.FromSeconds(10)), $"No {method} came");
            Assert.Equal(method, call.Method);
            return call.Args;
        }

        public void Dispose() => Connection.Stop();
    }
}

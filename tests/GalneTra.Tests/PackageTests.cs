using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using CyneRex.VsExt.DataModel;
using GalneTra.Data;
using GalneTra.ToolWindows;
using GalneTra.WebApi.Hubs;
using Global.SettingsManager;
using Microsoft.VisualStudio.OLE.Interop;
using Xunit;

namespace GalneTra.Tests
{
    /// <summary>
    /// The jobs of the package as the Visual Studio stand-in starts it, through a SignalR client.
    /// </summary>
    public class PackageTests : IClassFixture<PackageFixture>
    {
        /// <summary>
        /// Command ids within the package's command set. Host pairs each id with the set's GUID
        /// before it calls QueryStatus or Exec.
        /// </summary>
        const uint ToolWindowCommand = 0x0100, RecordCommand = 0x0110, NextCommand = 0x0120, FromBeginCommand = 0x0130, ReturnToPmCommand = 0x0140;
        readonly PackageFixture _package;

        public PackageTests(PackageFixture package)
        {
            _package = package;
        }

        /// <summary>
        /// For example, AppFile("Shown.cs") gives Folder/App/Shown.cs, inside the App project of
        /// the fixture's solution.
        /// </summary>
        string AppFile(string name) => Path.Combine(_package.Folder, "App", name);

        [Fact]
        public void LoadingLogsStartsTheServerAndRegistersTheCommands()
        {
            // The log path is built from the settings location for the VsExt product and the major
            // version of the package assembly. FileShare.ReadWrite lets this read share the file
            // with a writer that still has it open.
            string log = Path.Combine(SettingsLocation.GetSettingsLocation(Enums.Products.VsExt, typeof(GalneTraPackage).Assembly.GetName().Version.Major), "Logs", "QualaRio.log");
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string text = reader.ReadToEnd();
                Assert.Contains("Start API at http://127.0.0.254:", text);
                Assert.Contains("Bridge.HandleOpenSolution", text);
            }
            foreach (uint command in new[] { ToolWindowCommand, RecordCommand, NextCommand, FromBeginCommand, ReturnToPmCommand })
            {
                // SUPPORTED only shows that the package answers for the command. ReturnToPm, for
                // example, is supported but is disabled until recording starts.
                Assert.True(_package.Host.QueryStatus(command).HasFlag(OLECMDF.OLECMDF_SUPPORTED), $"0x{command:x4}");
            }
            // Only a page from this machine may call the hub from another origin.
            foreach (var (origin, allowed) in new[] { ("http://example.com", false), ("http://localhost:3000", true) })
            {
                // The negotiate endpoint is requested directly, without the SignalR client, so
                // that the response's CORS header can be read for an Origin the test chooses.
                var request = WebRequest.CreateHttp($"http://127.0.0.254:{_package.Port}/signalr/negotiate?clientProtocol=1.5&connectionData=%5B%7B%22name%22%3A%22NortaRiaVsHub%22%7D%5D");
                request.Headers["Origin"] = origin;
                using (var response = request.GetResponse())
                {
                    // An allowed origin is echoed back. A refused one gets no header, so the
                    // indexer gives null.
                    Assert.Equal(allowed ? origin : null, response.Headers["Access-Control-Allow-Origin"]);
                }
            }
        }

        [Fact]
        public void TheServiceGivesTheNextPortWhenTheFirstIsTaken()
        {
            Assert.Equal(PackageFixture.FirstPort + 1, _package.Host.SignalRPort());
        }

        [Fact]
        public void ConnectionsMoveTheToolWindowState()
        {
            // The singleton outlives each test, so its state at the start depends on earlier
            // tests. It is read only after this test's own connection is made.
            var state = ZenviRexToolWindowState.Instance;
            using (var client = new Client(_package.Port))
            {
                Assert.Equal(ZenviRexToolWindowStateEnum.Connected, state.State);
                // While the state is only Connected, with no recording, the return command stays
                // disabled.
                Assert.False(_package.Host.QueryStatus(ReturnToPmCommand).HasFlag(OLECMDF.OLECMDF_ENABLED));
                // The result is not checked here. The call makes one round trip over the
                // connection before VsHub.IsConnected is read.
                client.Invoke<bool>("IsAdmin");
                Assert.True(VsHub.IsConnected);
                // Stopping and then restarting the same HubConnection must move the state to
                // NotConnected and back to Connected.
                client.Connection.Stop();
                Assert.Equal(ZenviRexToolWindowStateEnum.NotConnected, state.State);
                client.Connection.Start().Wait();
                Assert.Equal(ZenviRexToolWindowStateEnum.Connected, state.State);
            }
        }

        [Fact]
        public void IsAdminSaysWhetherVisualStudioRunsAsAdministrator()
        {
            // Host runs the package in the test process, so that process's Windows identity is the
            // one the hub should report.
            bool expected = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            using (var client = new Client(_package.Port))
            {
                Assert.Equal(expected, client.Invoke<bool>("IsAdmin"));
            }
        }

        [Fact]
        public void ReleaseBrowserAnswers()
        {
            using (var client = new Client(_package.Port))
            {
                // Only checks that the call ends without a hub error. Wait would rethrow such an
                // error wrapped in an AggregateException.
                client.Hub.Invoke("ReleaseBrowserAsync").Wait();
            }
        }

        [Fact]
        public void UpdateStatusWarnsAndFollowsRecording()
        {
            var state = ZenviRexToolWindowState.Instance;
            using (var client = new Client(_package.Port))
            {
                // BrowserAttached is set first because recording moves the state from it to
                // RecordStarted, and stopping moves it back.
                state.SetState(ZenviRexToolWindowStateEnum.BrowserAttached);

                var result = client.Invoke<Result>("UpdateStatusAsync", new UpdateStatusParams { IsRecording = true, WarningMessage = "Recording is slow" });

                Assert.True(result.Success);
                _package.WaitForOutput("Message box: Warning: Recording is slow");
                Assert.Equal(ZenviRexToolWindowStateEnum.RecordStarted, state.State);
                Assert.True(_package.Host.QueryStatus(ReturnToPmCommand).HasFlag(OLECMDF.OLECMDF_ENABLED));
                // LATCHED means the record button is shown pressed.
                Assert.True(_package.Host.QueryStatus(RecordCommand).HasFlag(OLECMDF.OLECMDF_LATCHED));

                // A null IsRecording must leave both the state and the latched button as they
                // were.
                client.Invoke<Result>("UpdateStatusAsync", new UpdateStatusParams { IsRecording = null });

                Assert.Equal(ZenviRexToolWindowStateEnum.RecordStarted, state.State);
                Assert.True(_package.Host.QueryStatus(RecordCommand).HasFlag(OLECMDF.OLECMDF_LATCHED));

                client.Invoke<Result>("UpdateStatusAsync", new UpdateStatusParams { IsRecording = false });

                Assert.Equal(ZenviRexToolWindowStateEnum.BrowserAttached, state.State);
                Assert.False(_package.Host.QueryStatus(RecordCommand).HasFlag(OLECMDF.OLECMDF_LATCHED));
            }
        }

        [Fact]
        public void RequestBrowserReachesEveryClient()
        {
            using (var first = new Client(_package.Port))
            using (var second = new Client(_package.Port))
            {
                // RequestBrowser is not public, so reflection calls it on
                // GalneTraPackage.Instance, the package the fixture started.
                typeof(GalneTraPackage).GetMethod("RequestBrowser", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(GalneTraPackage.Instance, null);

                // Next waits up to 10 seconds for each client's next pushed call and requires it
                // to be RequestBrowser.
                first.Next("RequestBrowser");
                second.Next("RequestBrowser");
            }
        }

        [Fact]
        public void AClientsRecordingStateAndDetachReachEveryClient()
        {
            using (var first = new Client(_package.Port))
            using (var second = new Client(_package.Port))
            {
                // Both calls come from the first client, yet both clients, including the caller,
                // must receive them.
                first.Hub.Invoke("SetRecordingState", new RecordingControlParams { IsRecording = true }).Wait();
                first.Hub.Invoke("DetachPmBrowser", new DetachParams { Handle = new IntPtr(42) }).Wait();

                foreach (var client in new[] { first, second })
                {
                    // Next takes pushed calls in arrival order, so each client must see
                    // SetRecordingState before DetachPmBrowser.
                    Assert.True(client.Next("SetRecordingState")[0].ToObject<RecordingControlParams>().IsRecording);
                    client.Next("DetachPmBrowser");
                }
            }
        }

        [Fact]
        public void TheRecordingButtonsTellTheClients()
        {
            using (var client = new Client(_package.Port))
            {
                // Recording is started first, so the record click below is one that stops it. The
                // result is not checked.
                client.Invoke<Result>("UpdateStatusAsync", new UpdateStatusParams { IsRecording = true });
                foreach (uint command in new[] { RecordCommand, NextCommand, FromBeginCommand })
                {
                    // 0 is S_OK for each Exec.
                    Assert.Equal(0, _package.Host.Execute(command));
                }

                // One push per click, in click order: record while recording sends IsRecording
                // false, Next sends Next, and FromBegin sends FromBegin.
                Assert.False(client.Next("SetRecordingState")[0].ToObject<RecordingControlParams>().IsRecording);
                Assert.True(client.Next("SetRecordingState")[0].ToObject<RecordingControlParams>().Next);
                Assert.True(client.Next("SetRecordingState")[0].ToObject<RecordingControlParams>().FromBegin);
            }
        }

        [Fact]
        public void OpenSolutionTakesAFileUri()
        {
            // Other.sln lists one project, Tool, whose folder is not created.
            string other = _package.WriteSolution("Other.sln", "Tool");
            using (var client = new Client(_package.Port))
            {
                try
                {
                    Assert.True(client.Invoke<Result>("OpenSolution", new OpenSolutionParams { SolutionPath = new Uri(other).AbsoluteUri }).Success);

                    Assert.Equal(new[] { "Tool" }, client.Invoke<Project[]>("ListProjects").Select(p => p.Name));
                }
                finally
                {
                    // Reopens the fixture's solution by its plain path even if an assert failed,
                    // because later tests expect App and Lib.
                    client.Invoke<Result>("OpenSolution", new OpenSolutionParams { SolutionPath = _package.Solution });
                }
            }
        }

        [Fact]
        public void StartProjectBuildsThenDebugs()
        {
            using (var client = new Client(_package.Port))
            {
                Assert.True(client.Invoke<Result>("StarProject", new StartProjectParams()).Success);

                // WaitForOutput gives everything printed so far, which the next line searches.
                string output = _package.WaitForOutput(@"Debug: starting App\App.csproj");
                // LastIndexOf is used because the shared output may already hold these lines from
                // earlier tests. The last build line must come before the last debug start.
                Assert.True(output.LastIndexOf("Build: building the solution") < output.LastIndexOf("Debug: starting"));
            }
        }

        [Fact]
        public void ListProjectsGivesTheSolutionsProjects()
        {
            using (var client = new Client(_package.Port))
            {
                // The order is that in which the fixture wrote the projects into Demo.sln.
                Assert.Equal(new[] { "App", "Lib" }, client.Invoke<Project[]>("ListProjects").Select(p => p.Name));
            }
        }

        [Fact]
        public void ListProjectGivesItemsAndMatchingFilesInSubfolders()
        {
            using (var client = new Client(_package.Port))
            {
                // The arguments are the project name and a file pattern.
                var result = client.Invoke<ListProjectResult>("ListProjectAsync", "Lib", "*.cs");

                string folder = Path.Combine(_package.Folder, "Lib");
                // EnvDTE items are the project's top level only: Class1.cs and the Properties
                // folder, not AssemblyInfo.cs inside it. The file system items reach into
                // subfolders, and OrderBy makes their order irrelevant.
                Assert.Equal(new[] { Path.Combine(folder, "Class1.cs"), Path.Combine(folder, "Properties") }, result.EnvDteItems.Select(i => i.Path));
                Assert.Equal(new[] { "AssemblyInfo.cs", "Class1.cs" }, result.FileSystemItems.Select(i => i.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void GetProjectItemReadsTheEditorWhenOpenElseTheFile()
        {
            File.WriteAllText(AppFile("Shown.cs"), "as opened");
            using (var client = new Client(_package.Port))
            {
                // While the file is not open, its text comes from disk.
                Assert.Equal("as opened", client.Invoke<ProjectItem>("GetProjectItem", "App", "Shown.cs").Text);

                _package.Host.OpenDocument(AppFile("Shown.cs"));
                // Once the file is open, the disk copy changes but the editor keeps the text it
                // loaded.
                File.WriteAllText(AppFile("Shown.cs"), "changed on disk");

                Assert.Equal("as opened", client.Invoke<ProjectItem>("GetProjectItem", "App", "Shown.cs").Text);
            }
        }

        [Fact]
        public void CreateProjectItemAddsAClass()
        {
            using (var client = new Client(_package.Port))
            {
                // The arguments are the project and the new file's name.
                var item = client.Invoke<ProjectItemInfo>("CreateProjectItem", "App", "Widget.cs");

                Assert.Equal(AppFile("Widget.cs"), item.Path);
                Assert.Contains("class Widget", File.ReadAllText(item.Path));
            }
        }

        [Fact]
        public void SetTextWritesAClosedFileAndSavesAnOpenOne()
        {
            File.WriteAllText(AppFile("Closed.cs"), "old");
            File.WriteAllText(AppFile("Open.cs"), "old");
            // Only Open.cs is opened in the editor, so the loop below covers one closed file and
            // one open file.
            _package.Host.OpenDocument(AppFile("Open.cs"));
            using (var client = new Client(_package.Port))
            {
                foreach (string name in new[] { "Closed.cs", "Open.cs" })
                {
                    client.Invoke<ProjectItemInfo>("SetTextInProjectItem", "App", name, new SetText { Text = "new" });

                    // Both cases must end on disk, so the open document has been saved, not only
                    // edited.
                    Assert.Equal("new", File.ReadAllText(AppFile(name)));
                    Assert.Equal("new", client.Invoke<ProjectItem>("GetProjectItem", "App", name).Text);
                }
            }
        }

        [Fact]
        public void AnUnknownProjectIsAnErrorAndTheConnectionGoesOn()
        {
            using (var client = new Client(_package.Port))
            {
                // A hub method's error reaches the SignalR client as an InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => client.Invoke<ProjectItem>("GetProjectItem", "Missing", "Program.cs"));

                // The same connection must still answer afterwards. The count of 2 assumes the
                // fixture's solution is open again.
                Assert.Equal(2, client.Invoke<Project[]>("ListProjects").Length);
            }
        }
    }
}

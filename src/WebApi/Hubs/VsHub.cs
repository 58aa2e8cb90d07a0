#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.VisualStudio.Shell.Interop;
using CyneRex.VsExt.DataModel;
using GalneTra.Data;
using Project = GalneTra.Data.Project;

#endregion

namespace GalneTra.WebApi.Hubs
{
  [HubName("NortaRiaVsHub")]
  public class VsHub : Hub<IVsHubClient>, IVsHub
  {
    private static readonly NLog.Logger _logger = ExtensionLog.Factory.GetCurrentClassLogger();
    /// <summary>
    /// Each client call constructs a new hub, so this holds whichever hub object was built last,
    /// not a specific connection's hub.
    /// </summary>
    public static VsHub Instance { get; private set; } = null;
    /// <summary>
    /// Static, since each call of a client is made on a hub object of its own.
    /// </summary>
    public static bool IsConnected { get; private set; } = false;

    public override Task OnConnected()
    {
      Logger.LogIn(this, _logger);
      // This flag is shared by all connections, so the last connect, disconnect or reconnect event
      // from any client sets it.
      IsConnected = true;
      Server.Bridge.PmConnected();
      return base.OnConnected();
    }

    public override Task OnDisconnected(bool stopCalled)
    {
      Logger.LogIn(this, _logger);
      // This clears the flag even if other clients are still connected.
      IsConnected = false;
      Server.Bridge.PmDisconnected();
      return base.OnDisconnected(stopCalled);
    }

    public override Task OnReconnected()
    {
      Logger.LogIn(this, _logger);
      IsConnected = true;
      Server.Bridge.PmReconnected();
      return base.OnReconnected();
    }

    #region logger wraps

    /// <summary>
    /// If the action throws, the exception reaches the caller and no exit entry is logged.
    /// </summary>
    async Task<T> RunLoggedAsync<T>(Func<Task<T>> action, [CallerMemberName] string caller = null)
    {
      Logger.LogIn(this, _logger);
      var result = await action();
      Logger.LogOut(this, _logger);
      return result;
    }

    /// <summary>
    /// If the action throws, the exception reaches the caller and no exit entry is logged.
    /// </summary>
    void RunLogged(Action action, [CallerMemberName] string caller = null)
    {
      Logger.LogIn(this, _logger);
      action();
      Logger.LogOut(this, _logger);
    }

    #endregion

    public VsHub()
    {
      Instance = this;
    }

    /// <summary>
    /// Check that this process has administrator rights 
    /// </summary>
    /// <returns></returns>
    public async Task<bool> IsAdmin()
    {
      // Any failure to read the identity leaves this false, so callers cannot tell an error from a
      // non-admin process.
      var result = false;
      try
      {
        // The identity wraps an OS token and is disposed once the role check is done.
        using (var currentIdentity = WindowsIdentity.GetCurrent())
        {
          var principal = new WindowsPrincipal(currentIdentity);
          result = principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
      }
      catch (Exception ex)
      {
        // Only the message is logged and the exception is swallowed, so the method never throws.
        Logger.LogError(this, _logger, ex.Message);
      }

      return result;
    }

    /// <summary>
    /// Attaches ZenviRex browser service.
    /// </summary>
    /// <param name="attachParams">Attachment parameters.</param>
    /// <returns>Result of the attachment.</returns>
    public async Task<AttachResult> AttachPmBrowserAsync(AttachParams attachParams)
    {
      return await RunLoggedAsync(async () => await Server.Bridge.AttachPmBrowserAsync(attachParams));
    }

    /// <summary>
    /// Releases the attached browser.
    /// </summary>
    public Task ReleaseBrowserAsync()
    {
      // The release runs synchronously, and the returned task is already complete.
      Server.Bridge.ReleaseBrowser();
      return Task.CompletedTask;
    }

    /// <summary>
    /// Update status line of VS during browser operation.
    /// </summary>
    /// <param name="updateStatusParams"></param>
    /// <returns></returns>
    public async Task<Result> UpdateStatusAsync(UpdateStatusParams updateStatusParams)
    {
      // The cast throws if the bridge returns something other than a Result.
      return (Result)await RunLoggedAsync(() => Server.Bridge.UpdateStatusAsync(updateStatusParams));
    }

    /// <summary>
    /// Broadcasts detach command to all clients.
    /// </summary>
    /// <param name="detachParams">Project name.</param>
    public void DetachPmBrowser(DetachParams detachParams)
    {
      // Clients.All includes the calling client, so the caller also receives this detach.
      RunLogged(() => Clients.All.DetachPmBrowser(detachParams));
    }

    /// <summary>
    /// Broadcasts notification to all clients that VS is waiting for browser attachment.
    /// </summary>
    internal void RequestBrowser()
    {
      // This goes to every connected client, and any of them may answer by attaching.
      RunLogged(() => Clients.All.RequestBrowser());
    }

    /// <summary>
    /// Broadcasts RecordingControlParams to all clients.
    /// </summary>
    /// <param name="recordingState">Recording state.</param>
    public void SetRecordingState(RecordingControlParams recordingState)
    {
      RunLogged(() => Clients.All.SetRecordingState(recordingState));
    }

    /// <summary> Open a zenvirex project in Visual Studio via VsHub connection. </summary>
    /// <param name="openSolutionParams">Open solution parameters.</param>
    /// <returns>True if project was opened successfuly and false otherwise. </returns>
    public async Task<Result> OpenSolution(OpenSolutionParams openSolutionParams)
    {
      return await RunLoggedAsync(async () =>
      {
        var result = await Server.Bridge.OpenSolutionAsync(openSolutionParams);
        // The bridge result is wrapped so the client always gets a Result object.
        return new Result(result);
      });
    }

    /// <summary> Execute a project in Visual Studio via VsHub connection. </summary>
    /// <param name="startProjectParams">Start project params.</param>
    /// <returns>Result of starting the project.</returns>
    /// <remarks> Need to call OpenSolution first. </remarks>
    public async Task<Result> StarProject(StartProjectParams startProjectParams)
    {
      return await RunLoggedAsync(async () =>
      {
        var result = await Server.Bridge.StarProjectAsync(startProjectParams);
        return new Result(result);
      });
    }

    /// <summary> Get the list of projects in a zenvirex project manager via VsHub connection. </summary>
    public async Task<List<Project>> ListProjects()
    {
      return await RunLoggedAsync(async () => await Server.Bridge.GetProjectsAsync());
    }

    /// <summary> Get the list of project items in a zenvirex project manager via VsHub connection. </summary>
    /// <param name="projectName">Project's name.</param>
    /// <param name="searchPattern">Search pattern for items.</param>
    /// <returns>List of project items.</returns>
    public async Task<ListProjectResult> ListProjectAsync(string projectName, string searchPattern)
    {
      return await RunLoggedAsync(async () => await Server.Bridge.GetProjectItemsAsync(projectName, searchPattern));
    }

    /// <summary>Get text string from text item in zp project</summary>
    public async Task<ProjectItem> GetProjectItem(string projectName, string itemName)
    {
      return await RunLoggedAsync(async () => 
        await Server.Bridge.GetProjectItemAsync(projectName, itemName));
    }

    /// <summary> Create project item in zenvirex project manager via VsHub connection. </summary>
    /// <param name="projectName">Project`s name.</param>
    /// <param name="itemName">Unique.</param>
    public async Task<ProjectItemInfo> CreateProjectItem(string projectName, string itemName)
    {
      return await RunLoggedAsync(async () =>
        await Server.Bridge.CreateProjectItemAsync(projectName, itemName));
    }

    /// <summary> Method that replace text in item by required parameters. </summary>
    public async Task<ProjectItemInfo> SetTextInProjectItem(string projectName, string itemName, SetText txt)
    {
      return await RunLoggedAsync(async () =>
        await Server.Bridge.SetTextInItemAsync(projectName, itemName, txt));
    }
  }
}

/*
 * Serves the package's requests against the running IDE: reporting and opening the solution,
 * building and debugging, listing, reading, creating and rewriting project items, updating tool
 * window status, and attaching the Pm browser. Each request wraps its DTE work in
 * ExecuteInMainThreadAsync, so COM calls run on the UI thread, and reuses the lookup helpers of
 * the same partial class. InitializeAsync subscribes the solution open and close handlers and also
 * handles a solution that is already open. _attachedProjectName is written only by
 * AttachPmBrowserAsync and read only by GetProjectName.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Events;
using SolutionEvents = Microsoft.VisualStudio.Shell.Events.SolutionEvents;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CyneRex.VsExt.DataModel;
using GalneTra.Data;
using GalneTra.ToolWindows;

namespace GalneTra.VsBridge
{
    internal partial class Bridge
    {
        /// <summary>
        /// Name of the process environment variable that AttachPmBrowserAsync sets to ZpAppRoot.
        /// </summary>
        const string ZenvalorDllPathVariable = "ZenvalorDroidDllPath";

        /// <summary>
        /// Stays null until an attach resolves a project, then holds that project's Name, even if
        /// later configuration steps fail.
        /// </summary>
        string _attachedProjectName = null;

        GalneTraPackage _package;

        internal Bridge(GalneTraPackage package)
        {
            _package = package;
        }

        /// <summary>
        /// Any exception is caught and only its message is logged, so package initialization
        /// continues even when subscribing or the solution check fails.
        /// </summary>
        internal async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            try
            {
                Logger.LogIn(this, _logger);

                SolutionEvents.OnAfterBackgroundSolutionLoadComplete += HandleOpenSolution;
                SolutionEvents.OnBeforeCloseSolution += HandleCloseSolution;

                // A solution that was already open before the package loaded raises no load event,
                // so it is handled here directly; the handlers come first, so that a load that
                // completes meanwhile is not missed.
                if (await IsSolutionLoadedAsync())
                {
                    HandleOpenSolution();
                }


                // Honors the cancellation token. The DTE service is then requested on the UI
                // thread, but the object is not kept; later calls fetch it again.
                await _package.JoinableTaskFactory.WithPriority(VsTaskRunContext.UIThreadNormalPriority).SwitchToMainThreadAsync(cancellationToken);

                GetDte();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
            finally
            {
                Logger.LogOut(this, _logger);
            }
        }



        internal  void PmConnected()
        {
            ZenviRexToolWindowState.Instance.SetState(ZenviRexToolWindowStateEnum.Connected);
        }

        /// <summary>
        /// Releases the browser from the tool window control before marking the state as not
        /// connected; a missing window or control is skipped.
        /// </summary>
        internal void PmDisconnected()
        {
            ZenviRexToolWindow.Instance?.ZpControl?.ReleasePmBrowser();
            ZenviRexToolWindowState.Instance.SetState(ZenviRexToolWindowStateEnum.NotConnected);
        }

        internal void PmReconnected()
        {
            ZenviRexToolWindowState.Instance.SetState(ZenviRexToolWindowStateEnum.Connected);
        }

        internal async Task<string> GetSolutionFullNameAsync()
        {
            Logger.LogIn(this, _logger);
            // DTE objects are COM objects bound to the UI thread; every call into the solution
            // goes through ExecuteInMainThreadAsync.
            var r =  await ExecuteInMainThreadAsync(() =>
            {
                return GetSolution().FullName;
            });
            Logger.LogOut(this, _logger);
            return r;
        }

        /// <summary>
        /// Returns the project chosen by the last AttachPmBrowserAsync, or null before any attach.
        /// </summary>
        public string GetProjectName()
        {
            return _attachedProjectName;
        }

        /// <summary>
        /// Returns true once Open returns; an exception from Open propagates to the caller rather
        /// than producing false.
        /// </summary>
        internal async Task<bool> OpenSolutionAsync(OpenSolutionParams openSolutionParams)
        {
            Logger.LogIn(this, _logger);
            var r = await ExecuteInMainThreadAsync(() =>
            {
                GetSolution().Open(openSolutionParams.SolutionUncPath());

                return true;
            });
            Logger.LogOut(this, _logger);
            return r;
        }

        /// <summary>
        /// Build(true) blocks until the build finishes, so Debug starts only afterwards. The build
        /// outcome is not inspected, and true is returned whenever neither call throws.
        /// </summary>
        internal async Task<bool> StarProjectAsync(StartProjectParams startProjectParams)
        {
            Logger.LogIn(this, _logger);
            var r = await ExecuteInMainThreadAsync(() =>
            {
                var sb = GetSolution().SolutionBuild;

                sb.Build(true);
                sb.Debug();



                return true;
            });
            Logger.LogOut(this, _logger);
            return r;
        }

        /// <summary>
        /// Returns only the Name of each top-level entry in the solution's Projects collection.
        /// </summary>
        internal async Task<List<Data.Project>> GetProjectsAsync()
        {
            Logger.LogIn(this, _logger);
            var r = await ExecuteInMainThreadAsync(() =>
            {
                return
                    GetSolution()
                        .Projects
                        .Cast<EnvDTE.Project>()
                        .Select((p) => new Data.Project() { Name = p.Name })
                        .ToList();
            });
            Logger.LogOut(this, _logger);
            return r;
        }

        /// <summary>
        /// Combines two views of one project: the DTE's top-level items, gathered on the UI thread,
        /// and a recursive file-system search of the project's directory for searchPattern, such as
        /// *.cs. A null or whitespace project path leaves the file-system list empty.
        /// </summary>
        internal async Task<ListProjectResult> GetProjectItemsAsync(string projectName, string searchPattern)
        {
            Logger.LogIn(this, _logger);
            Logger.LogDebug(this, _logger, $"projectName={projectName}");
            var result = new ListProjectResult();

            string projectFile = null;

            var envDteItems = await ExecuteInMainThreadAsync(() =>
            {
                var project = GetProject(projectName);

                // Captured by the lambda and read after the await, so the directory search below
                // needs no further DTE call.
                projectFile = project.FullName;

                var projectItems =
                       project.ProjectItems
                           .Cast<EnvDTE.ProjectItem>()
                           .Select((i) => i.ToProjectItemInfo())
                           .ToList();

                Logger.LogDebug(this, _logger, $"projectItems=" + string.Join(",", projectItems));

                return projectItems;
            });

            var fileSystemItems = new List<Data.ProjectItemInfo>();

            if (!String.IsNullOrWhiteSpace(projectFile))
            {
                // AllDirectories includes every subfolder of the project directory, so the results
                // can include files that are not items of the project.
                fileSystemItems =
                       Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(projectFile), searchPattern, SearchOption.AllDirectories)
                           .Select((f) => new Data.ProjectItemInfo
                           {
                               Name = Path.GetFileName(f),
                               Path = f
                           }).ToList();
            }

            result.EnvDteItems = envDteItems;
            result.FileSystemItems = fileSystemItems;

            Logger.LogOut(this, _logger);
            return result;
        }

        /// <summary>
        /// Reads the text through GetProjectItemText, so an item open in an editor returns its
        /// unsaved content rather than the file on disk.
        /// </summary>
        internal async Task<Data.ProjectItem> GetProjectItemAsync(string projectName, string itemName)
        {
            Logger.LogIn(this, _logger);
            Logger.LogDebug(this, _logger, $"projectName={projectName} itemName={itemName}");
            var r = await ExecuteInMainThreadAsync(() =>
            {
                var item = GetProjectItem(projectName, itemName);

                var text = GetProjectItemText(item);

                var projectItem = item.ToProjectItem(text);

                Logger.LogDebug(this, _logger, $"projectItem={projectItem}");

                return projectItem;

            });

            Logger.LogOut(this, _logger);
            return r;
        }

        /// <summary>
        /// Adds a C# Class template item named itemName at the project's top level and saves the
        /// project. It then looks the item up again by name to describe it.
        /// </summary>
        internal async Task<Data.ProjectItemInfo> CreateProjectItemAsync(string projectName, string itemName)
        {
            Logger.LogIn(this, _logger);
            var r = await ExecuteInMainThreadAsync(() =>
            {
                var sln = GetSolution() as Solution2;

                Logger.LogLine(this, _logger);

                var project = GetProject(projectName);

                Logger.LogLine(this, _logger);

                // GetProjectItemTemplate is reached through the Solution2 cast above; it returns
                // the template path for the given template name and language.
                var itemTemplate = sln.GetProjectItemTemplate("Class", "CSharp");

                Logger.LogLine(this, _logger);

                project.ProjectItems.AddFromTemplate(itemTemplate, itemName);

                Logger.LogLine(this, _logger);

                project.Save();

                Logger.LogLine(this, _logger);

                // The new item is found again by name through GetProjectItem instead of through
                // AddFromTemplate's return value.
                var item = GetProjectItem(projectName, itemName);

                Logger.LogLine(this, _logger);
                return item.ToProjectItemInfo();
            });
            Logger.LogOut(this, _logger);
            return r;
        }

        /// <summary>
        /// An open item is edited through its editor: all text is replaced and the document saved,
        /// so the editor and the disk agree. A closed item's file is overwritten directly. An open
        /// item without a TextSelection is left unchanged, yet its info is still returned.
        /// </summary>
        internal async Task<Data.ProjectItemInfo> SetTextInItemAsync(string projectName, string itemName, SetText txt)
        {
            Logger.LogIn(this, _logger);
            var r = await ExecuteInMainThreadAsync(() =>
            {
                var item = GetProjectItem(projectName, itemName);               

                var isOpen = item.IsOpen[EnvDTE.Constants.vsViewKindAny];

                Logger.LogDebug(this, _logger, $"Working with {projectName}-{itemName} isOpen={isOpen}");

                if (isOpen)
                {
                    var selection = item?.Document?.Selection as TextSelection;

                    if (selection != null)
                    {
                        Logger.LogLine(this, _logger);

                        selection.SelectAll();

                        Logger.LogLine(this, _logger);

                        selection.Insert(txt.Text);

                        Logger.LogLine(this, _logger);

                        item.Document.Save();

                        Logger.LogLine(this, _logger);
                    }
                }
                else
                {
                    File.WriteAllText(item.FileNames[1], txt.Text);
                }

                return item.ToProjectItemInfo();
            });
            Logger.LogOut(this, _logger);
            return r;
        }

        /// <summary>
        /// Updates the record toggle, the warning and the tool window state on the UI thread, in
        /// that order; returns true unless one of them throws.
        /// </summary>
        internal async Task<bool> UpdateStatusAsync(UpdateStatusParams updateStatusParams) 
        {
            Logger.LogIn(this, _logger);
            var r = await ExecuteInMainThreadAsync(() =>
            {
                ZenviRexToolWindowCommand.Instance.SetRecordCommandChecked(updateStatusParams.IsRecording);
                ZenviRexToolWindowCommand.Instance.ShowWarning(updateStatusParams.WarningMessage);

                ZenviRexToolWindowState.Instance.UpdateStatus(updateStatusParams);
                return true;
            });
            Logger.LogOut(this, _logger);
            return r;
        }

        /// <summary>
        /// Shows the tool window and attaches the browser first, then tries to resolve the project
        /// and rewrite its debug settings. An explicit StartupProject is looked up by name;
        /// otherwise GetStartupProject picks a startup project that references a ZpAssemblies
        /// entry. The attach outcome is returned whatever happens in configuration, paired with the
        /// resolved project name, or with StartupProject if resolution failed first.
        /// </summary>
        internal async Task<AttachResult> AttachPmBrowserAsync(AttachParams attachParams)
        {
            Logger.LogIn(this, _logger);
            string projectName = attachParams.StartupProject;
            var r = await ExecuteInMainThreadAsync(() =>
            {
                ZenviRexToolWindowCommand.Instance.Execute();

                var result =  ZenviRexToolWindow.Instance?.AttachPmBrowser(attachParams) ?? false;

                if (result)
                {
                    ZenviRexToolWindowState.Instance.SetState(ZenviRexToolWindowStateEnum.BrowserAttached);
                }

                #region try to modify build settings
                // Any configuration failure, including a null project from either lookup, lands in
                // the catch below and is logged without changing the attach result.
                try
                {
                    var solution = GetSolution();

                    EnvDTE.Project project;

                    if (!String.IsNullOrEmpty(projectName))
                    {
                        project = GetProject(projectName, solution);
                    }
                    else 
                    {
                        project = GetStartupProject(solution, attachParams.ZpAssemblies);
                    }

                    // For an empty StartupProject and a resolved project named App, the returned
                    // AttachResult carries App.
                    projectName = project.Name;
                    _attachedProjectName = projectName;

                    var vsProject = project?.Object as VSLangProj.VSProject;
                    var props = project?.Properties;
                    var activeConfProps = project?.ConfigurationManager?.ActiveConfiguration?.Properties;

                    // Sets the variable on the IDE process itself, so processes started from it
                    // afterwards inherit it by default.
                    Environment.SetEnvironmentVariable(ZenvalorDllPathVariable, attachParams.ZpAppRoot);


                    CheckProjectReferences(attachParams, project, vsProject);

                    UpdateProjectStartupProperties(attachParams, project, props, activeConfProps);
                }
                catch (Exception ex)
                {
                    Logger.LogError(this, _logger, "Unable to update project references:");
                    Logger.LogError(this, _logger, $"{ex.Message}");
                }
                #endregion

                return result;
            });
            Logger.LogOut(this, _logger);
            return new AttachResult(r, projectName);
        }

        /// <summary>
        /// Releases the browser from the tool window; does nothing when the window does not exist.
        /// </summary>
        public void ReleaseBrowser()
        {
            ZenviRexToolWindow.Instance?.ReleasePmBrowser();
        }
    }
}

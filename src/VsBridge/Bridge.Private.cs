/*
 * Provides the helpers behind the bridge's requests: finding the DTE, the solution, projects and
 * items, reading item text, tracking solution open and close, and preparing a project to be
 * debugged under the runner. Lookups chain from GetDte through GetSolution to GetProject,
 * GetProjectByPath and GetProjectItem. Each lookup can reuse a Solution already in hand instead of
 * fetching it again. DTE and project objects are COM objects, so the requests reach these helpers
 * on the UI thread, mostly through ExecuteInMainThreadAsync. During attach, GetStartupProject
 * picks the project, CheckProjectReferences only logs mismatches, and
 * UpdateProjectStartupProperties rewrites the active configuration's debug settings.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using NLog;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CyneRex.VsExt.DataModel;

namespace GalneTra.VsBridge
{
    partial class Bridge
    {
        /// <summary>
        /// One logger is shared by every Bridge instance; it comes from the extension's log factory
        /// and is named after the class.
        /// </summary>
        static readonly NLog.Logger _logger = ExtensionLog.Factory.GetCurrentClassLogger();

        /// <summary>
        /// Set by HandleOpenSolution whenever a solution finishes loading, holding the global
        /// IVsSolution service.
        /// </summary>
        IVsSolution _solution;


        /// <summary>
        /// Switches to the UI thread at normal priority, then runs the delegate synchronously
        /// there, so the delegate may touch DTE objects. An exception from the delegate propagates
        /// through the returned task and skips the exit log.
        /// </summary>
        private async Task<TResult> ExecuteInMainThreadAsync<TResult>(Func<TResult> action)
        {
            Logger.LogIn(this, _logger);
            await _package.JoinableTaskFactory.WithPriority(VsTaskRunContext.UIThreadNormalPriority).SwitchToMainThreadAsync();
            Logger.LogLine(this, _logger);
            var r = action.Invoke();
            Logger.LogOut(this, _logger);
            return r;
        }

        /// <summary>
        /// Asks the package for the DTE automation object; GetSolution and every lookup built on it
        /// start here.
        /// </summary>
        DTE GetDte()
        {
            Logger.LogIn(this, _logger);
            var r = _package.GetService<DTE>();
            Logger.LogOut(this, _logger);
            return r;
        }

        Solution GetSolution()
        {
            Logger.LogIn(this, _logger);
            var r = GetDte().Solution;
            Logger.LogOut(this, _logger);
            return r;
        }
        internal void SaveSolution(Solution solution)
        {
            solution.SaveAs(solution.FullName);
        }

        /// <summary>
        /// Finds a project by exact, case-sensitive Name in the solution's Projects collection and
        /// returns null if none matches; when two projects share a name, the first wins.
        /// </summary>
        Project GetProject(string projectName, Solution solution = null)
        {            
            Logger.LogIn(this, _logger);
            Logger.LogLine(this, _logger, $"GetProject({projectName})");
            if (solution == null) 
            { 
                solution = GetSolution(); 
            }
            var result = solution.Projects.Cast<EnvDTE.Project>().FirstOrDefault((p) => p.Name == projectName);
            Logger.LogOut(this, _logger);
            return result;
        }

        /// <summary>
        /// Works like GetProject but matches UniqueName, the form in which
        /// SolutionBuild.StartupProjects reports projects, which is why GetStartupProject resolves
        /// through here.
        /// </summary>
        Project GetProjectByPath(string projectPath, Solution solution = null)
        {

            Logger.LogIn(this, _logger);
            Logger.LogLine(this, _logger, $"GetProject({projectPath})");
            if (solution == null)
            {
                solution = GetSolution();
            }
            var result = solution.Projects.Cast<EnvDTE.Project>().FirstOrDefault((p) => p.UniqueName == projectPath);
            Logger.LogOut(this, _logger);
            return result;
        }


        /// <summary>
        /// Without assemblies to look for, returns the first startup project. With them, returns
        /// the first startup project that references any listed identity; for example, with startup
        /// projects A and B and only B referencing an identity in zpAssemblies, B is returned.
        /// Returns null when nothing qualifies.
        /// </summary>
        Project GetStartupProject(Solution solution = null, List<string> zpAssemblies = null)
        {
            try
            {
                Logger.LogIn(this, _logger);
                Logger.LogLine(this, _logger, "GetStartupProject()");
                if (solution == null)
                {
                    solution = GetSolution();
                }
                var startupProjects = ((Array)solution.SolutionBuild.StartupProjects);
            
                if (zpAssemblies == null || zpAssemblies.Count <= 0)
                {
                    if (startupProjects.Length > 0)
                    {
                        return GetProjectByPath((string)startupProjects.GetValue(0),solution);
                    }
                }
                else
                {
                    foreach(var uniqueName in startupProjects)
                    {
                        var project = GetProjectByPath((string)uniqueName, solution);

                        // A project that cannot be resolved, or is not a VSProject, yields null
                        // references, and comparing the null-conditional result with true treats
                        // it as not matching.
                        if (GetProjectReferences(project)?.Any(r => zpAssemblies.Contains(r.Identity)) == true)
                        {
                            return project;
                        }                        
                    }
                }


                return null;
            }
            finally
            {
                Logger.LogOut(this, _logger);
            }
        }

        /// <summary>
        /// Returns null rather than an empty list when the project is null or its automation object
        /// is not a VSLangProj project, so callers must handle both cases.
        /// </summary>
        List<VSLangProj.Reference> GetProjectReferences(EnvDTE.Project project)
        {
            VSLangProj.VSProject vsProject = project?.Object as VSLangProj.VSProject;

            if (vsProject == null)
            {
                return null;
            }

            return vsProject.References.Cast<VSLangProj.Reference>().ToList();
        }

        EnvDTE.ProjectItem GetProjectItem(string projectName, string itemName)
        {
            Logger.LogIn(this, _logger);
            // Only the project's top-level ProjectItems are searched, so items inside folders are
            // not found; a project name that matches nothing makes this throw.
            var result = GetProject(projectName).ProjectItems.Cast<EnvDTE.ProjectItem>().FirstOrDefault((i) => i.Name == itemName);
            Logger.LogOut(this, _logger);
            return result;
        }

        /// <summary>
        /// An item open in any view is read through its text selection, so unsaved edits are
        /// included, and SelectAll leaves the whole document selected in the editor. A closed item
        /// is read from disk; FileNames is indexed from 1 in the automation model.
        /// </summary>
        string GetProjectItemText(EnvDTE.ProjectItem item)
        {
            var isOpen = item.IsOpen[EnvDTE.Constants.vsViewKindAny];
            if (isOpen)
            {
                var selection = item?.Document?.Selection as TextSelection;
                if (selection != null)
                {
                    selection.SelectAll();
                }

                return selection?.Text;
            }
            else
            {
                return File.ReadAllText(item.FileNames[1]);
            }
        }

        /// <summary>
        /// Queries VSPROPID_IsSolutionOpen on the solution service. A failing HRESULT throws, while
        /// a missing service or a non-bool value counts as not loaded.
        /// </summary>
        async Task<bool> IsSolutionLoadedAsync()
        {
            Logger.LogIn(this, _logger);

            var solService = await _package.GetServiceAsync(typeof(SVsSolution)) as IVsSolution;
            if (solService == null)
            {
                return false;
            }

            ErrorHandler.ThrowOnFailure(solService.GetProperty((int)__VSPROPID.VSPROPID_IsSolutionOpen, out object value));

            bool result = (value is bool isSolOpen) && isSolOpen;

            Logger.LogOut(this, _logger);
            return result;
        }

        /// <summary>
        /// Both parameters have defaults, so InitializeAsync can call this directly and it can also
        /// serve as the load-complete event handler.
        /// </summary>
        void HandleOpenSolution(object sender = null, EventArgs e = null)
        {
            Logger.LogIn(this, _logger);
            _solution = (IVsSolution)Package.GetGlobalService(typeof(IVsSolution));
            Logger.LogOut(this, _logger);
        }
        /// <summary>
        /// Detaches the browser from the tool window before the solution closes; nothing happens if
        /// the window was never created.
        /// </summary>
        void HandleCloseSolution(object sender, EventArgs e)
        {
            Logger.LogIn(this, _logger);
            ZenviRexToolWindow.Instance?.DetachPmBrowser();
            Logger.LogOut(this, _logger);
        }

        /// <summary>
        /// Reads the root node's ExtObject, which is the DTE Project for project hierarchies; any
        /// other object gives null.
        /// </summary>
        EnvDTE.Project GetDTEProject(IVsHierarchy hierarchy)
        {
            Logger.LogIn(this, _logger);
            if (hierarchy == null)
                throw new ArgumentNullException(nameof(hierarchy));

            hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out object project);

            var result = project as EnvDTE.Project;

            Logger.LogOut(this, _logger);
            return result;
        }

        /// <summary>
        /// Only logs. Each assembly in ZpAssemblies is expected as a reference whose Path equals
        /// ZpAppRoot joined with the assembly name plus .dll, and a missing or different reference
        /// produces a warning. No reference is added or changed.
        /// </summary>
        void CheckProjectReferences(AttachParams attachParams, EnvDTE.Project project, VSLangProj.VSProject vsProject)
        {
            if (vsProject?.References != null && attachParams != null)
            {
                
                if (attachParams.ZpAssemblies?.Count > 0)
                {
                var references = vsProject.References.Cast<VSLangProj.Reference>().ToList();

                    // Keyed by reference Identity; a duplicate identity makes Add throw, which is
                    // logged and leaves the first reference in place.
                    var dic = new Dictionary<string, VSLangProj.Reference>();
                    foreach (var r in references)
                    {
                        try
                        {
                            Logger.LogDebug(this, _logger, $"Checking reference: {r.Identity}[{r.Name}] {r.Path}");
                            dic.Add(r.Identity, r);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(this, _logger, ex, $"The reference with index {references.IndexOf(r)} is bad");
                        }
                    }

                    foreach (var a in attachParams.ZpAssemblies)
                    {
                        Logger.LogDebug(this, _logger, $"Checking assembly: {a}");
                        try
                        {
                            VSLangProj.Reference reference;
                            dic.TryGetValue(a, out reference);

                            // For an assembly Foo and ZpAppRoot C:\zp, expectedPath is
                            // C:\zp\Foo.dll. The comparison below is ordinal and case-sensitive,
                            // so a path that differs only in case still warns.
                            var expectedPath = Path.Combine(attachParams.ZpAppRoot, $"{a}.dll");

                            if (reference != null && reference.Path != expectedPath)
                            {
                                Logger.LogWarn(this, _logger, $"Reference for {a} points to {reference.Path} expecting {expectedPath}");
                            }

                            if (reference == null)
                            {
                                Logger.LogWarn(this, _logger, $"Reference for {a} not found, expecting {expectedPath}");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(this, _logger, $"Error processing assembly: {a}");
                            Logger.LogError(this, _logger, ex);
                        }
                    }
                }
            }
            else
            {
                Logger.LogDebug(this, _logger, "Unable to update project references:");
                Logger.LogDebug(this, _logger, $"project={project} vsProject={vsProject} vsProject?.References={vsProject?.References} attachParams?.ZpAssemblies?.Count={attachParams?.ZpAssemblies?.Count}");
            }
        }

        /// <summary>
        /// Logs every project and active-configuration property, then points the debugger at the
        /// runner. The start action becomes an external program, that program is the runner
        /// executable in ZpAppRoot, and the arguments pass the instance port, the built output and
        /// the settings root.
        /// </summary>
        void UpdateProjectStartupProperties(AttachParams attachParams, EnvDTE.Project project, Properties props, Properties activeConfProps)
        {
            if (props != null && activeConfProps != null)
            {
                Logger.LogDebug(this, _logger, "*** projectProps ***");
                foreach (Property prop in props)
                {
                    // Reading some property values can throw, so each read is guarded to keep the
                    // dump going.
                    try
                    {
                        Logger.LogDebug(this, _logger, $"{prop.Name}={prop.Value}");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(this, _logger, ex);
                    }
                }

                Logger.LogDebug(this, _logger, "*** activeConfProps ***");
                foreach (Property prop in activeConfProps)
                {
                    try
                    {
                        Logger.LogDebug(this, _logger, $"{prop.Name}={activeConfProps.Item(prop.Name).Value}");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(this, _logger, ex);
                    }
                }

                // Startup action
                var startupAction = activeConfProps.Item("StartAction");
                Logger.LogDebug(this, _logger, $"StartupObject.Value={startupAction?.Value}");
                // These writes go to the active configuration's properties only, so other
                // configurations keep their own debug settings.
                startupAction.Value = VSLangProj.prjStartAction.prjStartActionProgram;
                Logger.LogDebug(this, _logger, $"StartupObject.Value={startupAction?.Value}");

                // Start program
                var startProgram = activeConfProps.Item("StartProgram");
                Logger.LogDebug(this, _logger, $"startProgram.Value={startProgram?.Value}");
                startProgram.Value = System.IO.Path.Combine(attachParams.ZpAppRoot, "CyneRex.CodeRunner.exe");
                Logger.LogDebug(this, _logger, $"startProgram.Value={startProgram?.Value}");

                // Start arguments
                var projectDir = Path.GetDirectoryName(project.FileName);
                // OutputPath is read from the active configuration and OutputFileName from the
                // project properties.
                var outputPath = activeConfProps.Item("OutputPath")?.Value;
                Logger.LogDebug(this, _logger, $"outputPath={outputPath}");
                var outputFileName = props.Item("OutputFileName")?.Value;
                Logger.LogDebug(this, _logger, $"outputFileName={outputFileName}");

                // Interpolation turns a null value into an empty string, which Path.Combine skips.
                // For C:\src\App\App.csproj with OutputPath bin\Debug\ and OutputFileName App.dll,
                // the result is C:\src\App\bin\Debug\App.dll.
                var outputFullPath = Path.Combine(projectDir, $"{outputPath}",$"{outputFileName}");
                Logger.LogDebug(this, _logger, "outputFullPath=" + outputFullPath);

                // With InstancePort 5000 and that path, the arguments read 5000
                // "C:\src\App\bin\Debug\App.dll" -sp "<settings root>" --run-external-dll; the
                // quotes keep paths with spaces as single arguments.
                activeConfProps.Item("StartArguments").Value = $"{attachParams.InstancePort} \"{outputFullPath}\" -sp \"{attachParams.ZpSettingsRoot}\" --run-external-dll";
            }
            else
            {
                Logger.LogDebug(this, _logger, "Unable to update debug settings:");
                Logger.LogDebug(this, _logger, $"props={props} && activeConfProps={activeConfProps}");
            }

        }


    }
}

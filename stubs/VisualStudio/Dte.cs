// Stand-in for Visual Studio's automation model (EnvDTE) and its solution service (SVsSolution), over
// the solution on disk: only the members the package calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudio
{
    /// <summary>
    /// The solution is a Solution and a Solution2 at once, as Visual Studio's is.
    /// </summary>
    public interface ISolution : Solution, Solution2
    {
    }

    sealed class Dte
    {
        /// <summary>
        /// What GetProjectItemTemplate("Class", "CSharp") gives: a C# class.
        /// </summary>
        const string ClassTemplate = "CSharp/Class";

        static readonly Regex ProjectLine = new Regex(@"^Project\(""[^""]*""\)\s*=\s*""([^""]+)""\s*,\s*""([^""]+proj)""");

        /// <summary>
        /// The documents open in the editor, by full path.
        /// </summary>
        readonly Dictionary<string, Editor> _documents = new Dictionary<string, Editor>();
        readonly List<object> _solutionEventSinks = new List<object>();
        string _solutionFile = string.Empty;
        List<(string Name, string UniqueName)> _projects = new List<(string, string)>();

        public Dte()
        {
            // Build and Debug only print a line here, whereas Visual Studio builds the solution
            // and starts the startup project under the debugger.
            var build = StandIn.Create<SolutionBuild>(new Members
            {
                ["Build"] = a => Say($"Build: building the solution {_solutionFile}"),
                ["Debug"] = a => Say($"Debug: starting {_projects.FirstOrDefault().UniqueName} under the debugger"),
                // The first project of the .sln, as Visual Studio starts with.
                ["get_StartupProjects"] = a => _projects.Take(1).Select(p => (object)p.UniqueName).ToArray()
            });
            var projects = StandIn.Create<Projects>(new Members
            {
                ["GetEnumerator"] = a => _projects.Select(p => CreateProject(p.Name, p.UniqueName)).GetEnumerator(),
                ["get_Count"] = a => _projects.Count
            });
            // GetProjectItemTemplate gives a fixed name here, where Visual Studio gives the path
            // of the template file.
            var solution = StandIn.Create<ISolution>(new Members
            {
                ["get_FullName"] = a => _solutionFile,
                ["Open"] = a => Open((string)a[0]),
                ["get_Projects"] = a => projects,
                ["get_SolutionBuild"] = a => build,
                ["GetProjectItemTemplate"] = a => (string)a[0] == "Class" && (string)a[1] == "CSharp"
                    ? ClassTemplate
                    : throw new ArgumentException($"No item template {a[0]} for {a[1]}")
            });
            Object = StandIn.Create<DTE>(new Members { ["get_Solution"] = a => solution });
            VsSolution = StandIn.Create<IVsSolution>(new Members
            {
                ["AdviseSolutionEvents"] = a =>
                {
                    _solutionEventSinks.Add(a[0]);
                    a[1] = (uint)_solutionEventSinks.Count;
                    return VSConstants.S_OK;
                },
                // Only whether a solution is open.
                ["GetProperty"] = a =>
                {
                    a[1] = _solutionFile.Length > 0;
                    return (int)a[0] == (int)__VSPROPID.VSPROPID_IsSolutionOpen ? VSConstants.S_OK : VSConstants.E_NOTIMPL;
                }
            });
        }

        public DTE Object { get; }

        public IVsSolution VsSolution { get; }

        static object Say(string text)
        {
            Console.WriteLine(text);
            return null;
        }

        /// <summary>
        /// Closes the open solution, if any, and opens one, telling the solution's listeners.
        /// </summary>
        public object Open(string solutionFile)
        {
            // Only OnBeforeCloseSolution and OnAfterBackgroundSolutionLoadComplete reach the
            // listeners; Visual Studio raises more solution events, such as OnAfterCloseSolution
            // and OnAfterOpenSolution.
            if (_solutionFile.Length > 0)
            {
                _solutionEventSinks.OfType<IVsSolutionEvents>().ToList().ForEach(s => s.OnBeforeCloseSolution(null));
                _documents.Clear();
            }
            _solutionFile = Path.GetFullPath(solutionFile);
            _projects = File.ReadLines(_solutionFile).Select(l => ProjectLine.Match(l)).Where(m => m.Success)
                .Select(m => (m.Groups[1].Value, m.Groups[2].Value)).ToList();
            Say($"Opened the solution {_solutionFile}");
            _solutionEventSinks.OfType<IVsSolutionLoadEvents>().ToList().ForEach(s => s.OnAfterBackgroundSolutionLoadComplete());
            return null;
        }

        public void OpenDocument(string path)
        {
            path = Path.GetFullPath(path);
            _documents[path] = new Editor(path);
            Say($"Opened {path} in the editor");
        }

        /// <summary>
        /// A project's items are the files and folders at the top of its folder, bin, obj and the
        /// project file aside.
        /// </summary>
        Project CreateProject(string name, string uniqueName)
        {
            string file = Path.Combine(Path.GetDirectoryName(_solutionFile), uniqueName.Replace('\\', Path.DirectorySeparatorChar));
            string folder = Path.GetDirectoryName(file);
            var items = StandIn.Create<ProjectItems>(new Members
            {
                ["GetEnumerator"] = a => Directory.EnumerateFileSystemEntries(folder)
                    .Where(p => p != file && !(Directory.Exists(p) && (Path.GetFileName(p) == "bin" || Path.GetFileName(p) == "obj")))
                    .OrderBy(p => p, StringComparer.Ordinal)
                    .Select(CreateItem)
                    .GetEnumerator(),
                ["AddFromTemplate"] = a => AddFromTemplate((string)a[0], Path.Combine(folder, (string)a[1]), name)
            });
            return StandIn.Create<Project>(new Members
            {
                ["get_Name"] = a => name,
                ["get_UniqueName"] = a => uniqueName,
                ["get_FullName"] = a => file,
                ["get_FileName"] = a => file,
                ["get_ProjectItems"] = a => items
            });
        }

        /// <summary>
        /// FileNames ignores its index and gives the item's path for any index.
        /// </summary>
        ProjectItem CreateItem(string path) => StandIn.Create<ProjectItem>(new Members
        {
            ["get_Name"] = a => Path.GetFileName(path),
            ["get_FileNames"] = a => path,
            ["get_IsOpen"] = a => _documents.ContainsKey(path),
            ["get_Document"] = a => _documents.TryGetValue(path, out Editor editor) ? editor.Document : null
        });

        ProjectItem AddFromTemplate(string template, string path, string projectName)
        {
            if (template != ClassTemplate)
            {
                throw new ArgumentException($"No item template {template}");
            }
            string className = Path.GetFileNameWithoutExtension(path);
            File.WriteAllText(path, $"namespace {projectName}\n{{\n    internal class {className}\n    {{\n    }}\n}}\n");
            return CreateItem(path);
        }

        /// <summary>
        /// A document open in the editor: its text, which may differ from the file's until it is
        /// saved, and a selection in it.
        /// </summary>
        sealed class Editor
        {
            string _text;
            int _start;
            int _length;

            public Editor(string path)
            {
                _text = File.ReadAllText(path);
                var selection = StandIn.Create<TextSelection>(new Members
                {
                    ["SelectAll"] = a => Select(0, _text.Length),
                    ["get_Text"] = a => _text.Substring(_start, _length),
                    ["Insert"] = a =>
                    {
                        // Insert ignores its flags argument and always collapses the selection to
                        // the end of the new text.
                        string text = (string)a[0];
                        _text = _text.Remove(_start, _length).Insert(_start, text);
                        return Select(_start + text.Length, 0);
                    }
                });
                Document = StandIn.Create<Document>(new Members
                {
                    ["get_FullName"] = a => path,
                    ["get_Selection"] = a => selection,
                    ["Save"] = a =>
                    {
                        // Save ignores any file name passed to it and writes to the opened path,
                        // whereas Visual Studio saves the document under the given name.
                        File.WriteAllText(path, _text);
                        return vsSaveStatus.vsSaveSucceeded;
                    }
                });
            }

            public Document Document { get; }

            object Select(int start, int length)
            {
                _start = start;
                _length = length;
                return null;
            }
        }
    }
}

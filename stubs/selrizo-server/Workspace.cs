// Part of the selrizo-server stand-in (see Program.cs): the exported VBA workspace a tool call
// points to (vba_project.json with HostFile/HostType/Modules, the 窗体/ and 模块/ folders and
// .selrizo-host-session.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace selrizo_server
{
    internal sealed class Workspace
    {
        internal const string FormsFolder = "窗体", ModulesFolder = "模块";

        private Workspace(string root, JObject project)
        {
            Root = root;
            Project = project;
        }

        internal string Root { get; }
        internal JObject Project { get; }
        internal string ProjectJsonPath => Path.Combine(Root, "vba_project.json");
        internal string SessionPath => Path.Combine(Root, ".selrizo-host-session.json");
        internal string HostFile => (string)Project["HostFile"];
        internal string HostType => (string)Project["HostType"];

        /// <summary>
        /// The workspace named by the CLI's _selrizoContext, else by workspacePath, else the one above
        /// a host or YAML path in the arguments. Null when none holds a readable vba_project.json.
        /// </summary>
        internal static Workspace From(JObject arguments)
        {
            var candidates = new[] { (string)arguments["_selrizoContext"]?["workspacePath"], (string)arguments["workspacePath"] }
                .Concat(new[] { "hostFilePath", "yamlPath", "workbookPath", "documentPath", "presentationPath", "databasePath" }
                    .Select(key => (string)arguments[key]).Where(path => !string.IsNullOrWhiteSpace(path)).Select(FindRoot));
            foreach (string root in candidates.Where(path => !string.IsNullOrWhiteSpace(path)))
            {
                try { return new Workspace(Path.GetFullPath(root), JObject.Parse(File.ReadAllText(Path.Combine(root, "vba_project.json"), Encoding.UTF8))); }
                catch { }
            }
            return null;
        }

        private static string FindRoot(string path)
        {
            try
            {
                for (var dir = new FileInfo(Path.GetFullPath(path)).Directory; dir != null; dir = dir.Parent)
                    if (File.Exists(Path.Combine(dir.FullName, "vba_project.json"))) return dir.FullName;
            }
            catch { }
            return null;
        }

        /// <summary>The Modules entries of vba_project.json, each with whether its file is on disk.</summary>
        internal JArray ManifestModules()
        {
            var modules = new JArray();
            foreach (var entry in (Project["Modules"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                string file = (string)entry.Value["File"];
                modules.Add(new JObject
                {
                    ["name"] = (string)entry.Value["Name"] ?? entry.Name,
                    ["type"] = entry.Value["Type"],
                    ["file"] = file,
                    ["fileExists"] = !string.IsNullOrWhiteSpace(file) && File.Exists(Path.Combine(Root, file))
                });
            }
            return modules;
        }

        /// <summary>Form names: the folders under 窗体/ plus the manifest entries whose file lies there.</summary>
        internal List<string> FormNames()
        {
            string folder = Path.Combine(Root, FormsFolder);
            var names = Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(Path.GetFileName).ToList() : new List<string>();
            foreach (var module in ManifestModules())
            {
                string file = ((string)module["file"] ?? "").Replace('\\', '/');
                if (file.StartsWith(FormsFolder + "/", StringComparison.Ordinal) && !names.Contains((string)module["name"], StringComparer.OrdinalIgnoreCase)) names.Add((string)module["name"]);
            }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        internal string FormFile(string form, string extension) => Path.Combine(Root, FormsFolder, form, form + extension);

        internal string ModuleFile(string module) => Path.Combine(Root, ModulesFolder, module + ".bas");

        internal JObject ReadSession()
        {
            try { return JObject.Parse(File.ReadAllText(SessionPath, Encoding.UTF8)); }
            catch { return null; }
        }

        /// <summary>The host file as an absolute path; a relative HostFile is taken from the workspace.</summary>
        internal string HostFilePath => string.IsNullOrWhiteSpace(HostFile) ? null : Path.GetFullPath(Path.Combine(Root, HostFile));
    }
}

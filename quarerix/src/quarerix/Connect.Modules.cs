using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Extensibility;
using Newtonsoft.Json.Linq;

namespace quarerix
{
    /// <summary>
    /// Connect's module-work helpers that no first-commit piece held: finding the target project
    /// and a component, importing a module, the project's name and host kind, and the steps the
    /// write-back buttons (Connect.WriteBack.cs) share.
    /// </summary>
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// Accepts a candidate project when its components can be read and it belongs to a saved
        /// document; projectInfo is that document's path, message says why not.
        /// </summary>
        private bool TryAcceptProject(object candidate, string source, out string projectInfo, out string message)
        {
            projectInfo = null;
            message = null;
            if (candidate == null)
            {
                message = source + ": no project";
                return false;
            }
            dynamic project = candidate;
            try
            {
                int count = project.VBComponents.Count;
                string file = GetProjectFileName(candidate);
                if (string.IsNullOrWhiteSpace(file))
                {
                    message = source + ": project " + project.Name + " has no saved file";
                    return false;
                }
                projectInfo = file;
                return true;
            }
            catch (Exception ex)
            {
                message = source + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>The project the module buttons work on: none while a whole-project export runs;
        /// else the editor's active project, or the one whose document the bridge watches.</summary>
        private object ResolveTargetProject()
        {
            if (exportInProgress != 0 || vbe == null)
            {
                return null;
            }
            object project = null;
            try
            {
                project = vbe.ActiveVBProject;
            }
            catch (Exception)
            {
            }
            if (project == null && moduleManager != null && !string.IsNullOrEmpty(projectPath))
            {
                project = moduleManager.FindProjectByPath(projectPath);
            }
            return project;
        }

        /// <summary>The open project that holds this component; the target project when none does.</summary>
        private object ResolveTargetProject(object component)
        {
            if (component != null && vbe != null && exportInProgress == 0)
            {
                foreach (dynamic project in ((dynamic)vbe).VBProjects)
                {
                    foreach (object item in project.VBComponents)
                    {
                        if (ReferenceEquals(item, component))
                        {
                            return project;
                        }
                    }
                }
            }
            return ResolveTargetProject();
        }

        /// <summary>The full path of a project's host document (empty when it was never saved).</summary>
        private string GetProjectFileName(object project)
        {
            string file = moduleManager?.GetProjectFilePath(project);
            return string.IsNullOrEmpty(file) ? (string)((dynamic)project).FileName : file;
        }

        /// <summary>A project's name for the link: its host document's full path, which is also what
        /// the link hashes into the project key.</summary>
        private string GetProjectName(object project) => GetProjectFileName(project);

        /// <summary>The host application's kind from the document's extension (excel, word,
        /// powerpoint, access), or the bare extension for any other.</summary>
        private string GetHostKind(object project, string projectName)
        {
            string extension = Path.GetExtension(projectName ?? GetProjectFileName(project) ?? string.Empty).TrimStart('.').ToLowerInvariant();
            if (extension.StartsWith("xl"))
            {
                return "excel";
            }
            if (extension.StartsWith("do"))
            {
                return "word";
            }
            if (extension.StartsWith("pp") || extension.StartsWith("po"))
            {
                return "powerpoint";
            }
            if (extension == "mdb" || extension == "accdb" || extension == "accde")
            {
                return "access";
            }
            return extension;
        }

        /// <summary>Whether the project has a module of this name (compared ignoring case), and its type.</summary>
        private bool FindComponent(object project, string moduleName, out VbaModuleType moduleType)
        {
            moduleType = VbaModuleType.StandardModule;
            if (project == null || moduleManager == null)
            {
                return false;
            }
            foreach (VbaModuleInfo module in moduleManager.GetAllModules(project))
            {
                if (string.Equals(module.Name, moduleName, StringComparison.OrdinalIgnoreCase))
                {
                    moduleType = module.Type;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Adds a new module of the given type (standard when none) holding the code.</summary>
        private bool ImportComponent(object project, string moduleName, VbaModuleType? moduleType, string code, string modulePath, out string message)
        {
            VbaOperationResult result = moduleManager.CreateModule(project, moduleName, moduleType ?? VbaModuleType.StandardModule, code);
            message = result.Success ? result.Message : result.Error;
            return result.Success;
        }

        /// <summary>The primary command: the active module is exported to the workspace now if it changed.</summary>
        private void ExportActiveModuleIfChanged()
        {
            if (Bridge == null)
            {
                EnsureStarted();
            }
            Bridge?.SyncModules();
        }

        /// <summary>Runs one of the module text rules over the active module and writes the result
        /// back when it changes anything.</summary>
        private void RunModuleSync(Func<string, string> rule)
        {
            dynamic component = vbe?.ActiveCodePane?.CodeModule.Parent ?? vbe?.SelectedVBComponent;
            if (component == null || rule == null)
            {
                return;
            }
            if (moduleManager == null)
            {
                moduleManager = new VbaModuleManager(vbe);
            }
            object project = ResolveTargetProject((object)component);
            string name = component.Name;
            string code = moduleManager.GetModuleCode(project, name) ?? string.Empty;
            string changed = rule(code);
            if (changed != null && !string.Equals(changed, code, StringComparison.Ordinal))
            {
                ActionGate.Execute(() => moduleManager.SetModuleCode(project, name, changed));
            }
        }

        /// <summary>The write-back buttons need the bridge and the module manager.</summary>
        private void EnsureWriteBackServices()
        {
            if (moduleManager == null)
            {
                moduleManager = new VbaModuleManager(vbe);
            }
            if (Bridge == null)
            {
                EnsureStarted();
            }
        }

        /// <summary>The project's host document path, or null when it was never saved.</summary>
        private string GetSavedProjectPath(object project)
        {
            string file = GetProjectFileName(project);
            return string.IsNullOrWhiteSpace(file) ? null : file;
        }

        /// <summary>Whether the bridge already watches this document with a workspace folder, so the
        /// write-back can use the bridge's folder and bracket itself with export start/end.</summary>
        private bool IsWatchedByBridge(string filePath)
        {
            return Bridge != null && !string.IsNullOrEmpty(Bridge.GetWorkspacePath()) && PathResolver.ArePathsEquivalent(Bridge.GetProjectPath(), filePath);
        }

        /// <summary>The document's workspace folder when it holds a manifest, else null.</summary>
        private string FindWorkspaceFolder(string filePath)
        {
            string folder = PathResolver.GetExportPath(filePath);
            return IsProjectFolder(folder) ? folder : null;
        }

        private void UpdateProgressForm(ProgressForm progress, string message, int percent)
        {
            progress?.ShowProgress(message, percent);
        }

        private void CloseProgressForm(ProgressForm progress)
        {
            if (progress != null && !progress.IsDisposed)
            {
                progress.Close();
                progress.Dispose();
            }
        }

        /// <summary>The active module's write-back (ExportActiveModule).</summary>
        private sealed class ExportContext2
        {
            public Connect Owner;
            public string ModuleName;
            public dynamic Component;
            public VbaModuleType ModuleType;
            public string Path;
            public bool ExcludeHidden;
            public bool Result;

            internal void Evaluate()
            {
                Result = Owner.Bridge != null && Owner.Bridge.Export(ModuleName, ModuleType, (string)Component, Path);
            }
        }

        /// <summary>The whole project's write-back (ImportModuleFile2).</summary>
        private sealed class ImportContext
        {
            public Connect Owner;
            public string ModuleName;
            public string ModuleSource;
            public bool Succeeded;

            internal void RunOperation()
            {
                Succeeded = Owner.Bridge != null && Owner.Bridge.CreateBackup(ModuleName, ModuleSource);
            }
        }

        /// <summary>The export-to-file button's state (Connect.FileExport.cs): the project and how one module is described.</summary>
        private sealed class ExportContext
        {
            public Connect Owner;
            public dynamic Receiver;

            internal JObject BuildJson(string moduleName)
            {
                dynamic component = Receiver.VBComponents.Item(moduleName);
                dynamic codeModule = component.CodeModule;
                int count = codeModule.CountOfLines;
                return new JObject
                {
                    ["name"] = (string)component.Name,
                    ["type"] = (int)component.Type,
                    ["lines"] = count,
                    ["code"] = count > 0 ? (string)codeModule.Lines[1, count] : string.Empty
                };
            }
        }
    }

    /// <summary>
    /// Builds the export-to-file payload (Connect.FileExport.cs): success, the project's name, one entry per
    /// module (document modules only when asked) and its procedure declarations as the elements.
    /// </summary>
    internal static class ModuleHelper
    {
        private static readonly Regex Declaration = new Regex(@"^\s*(?:(?:Public|Private|Friend)\s+)?(?:Static\s+)?(Sub|Function|Property\s+(?:Get|Let|Set))\s+(\w+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        public static JObject GetProjectModules(object project, bool includeDocuments, Func<string, JObject> describe)
        {
            var modules = new JArray();
            var elements = new JArray();
            foreach (dynamic component in ((dynamic)project).VBComponents)
            {
                if ((int)component.Type == 100 && !includeDocuments)
                {
                    continue;
                }
                JObject module = describe((string)component.Name);
                modules.Add(module);
                foreach (Match match in Declaration.Matches((string)module["code"] ?? string.Empty))
                {
                    elements.Add(new JObject { ["module"] = module["name"], ["kind"] = match.Groups[1].Value, ["name"] = match.Groups[2].Value });
                }
            }
            return new JObject { ["success"] = true, ["name"] = (string)((dynamic)project).Name, ["modules"] = modules, ["elements"] = elements };
        }
    }
}

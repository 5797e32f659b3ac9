using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace quarerix
{
    /// <summary>
    /// The members the other parts of VbaModuleManager (and Connect) call that no part held. Where a
    /// part already does the work under another name the call points there; these are the rest.
    /// </summary>
    public partial class VbaModuleManager
    {
        private VbaProject pendingExport;

        private string pendingExportFolder;

        /// <summary>The project's protection (vbext_ProjectProtection: 0 none, 1 locked for viewing).</summary>
        private bool IsProjectProtected(dynamic project)
        {
            try
            {
                return (int)project.Protection != 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool IsProjectLocked(dynamic project) => IsProjectProtected(project);

        /// <summary>A project whose components cannot be read (e.g. trust access to the VBA project
        /// model is off) is not accessible.</summary>
        private bool IsProjectAccessible(dynamic project)
        {
            try
            {
                return project != null && project.VBComponents.Count >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The host document's full path: the project's FileName, else the path resolver's answer.</summary>
        public string GetProjectFilePath(object project)
        {
            if (project == null)
            {
                return null;
            }
            string file = null;
            try
            {
                file = ((dynamic)project).FileName as string;
            }
            catch (Exception)
            {
            }
            return string.IsNullOrEmpty(file) ? PathResolver.ResolveFilePath(project) : file;
        }

        /// <summary>The open project whose host document is this path, or null.</summary>
        public dynamic FindProjectByPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            return ResolveModulePath(path) ?? FindModuleByFileName(path) ?? LocateModuleHandle(path);
        }

        /// <summary>Replaces all code of a component; false when it cannot be written.</summary>
        private bool ReplaceComponentCode(dynamic component, string code)
        {
            try
            {
                dynamic codeModule = component.CodeModule;
                int count = codeModule.CountOfLines;
                if (count > 0)
                {
                    codeModule.DeleteLines(1, count);
                }
                if (!string.IsNullOrEmpty(code))
                {
                    codeModule.InsertLines(1, code);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void AddComponentCode(dynamic component, string code) => ReplaceComponentCode(component, code);

        /// <summary>The project's workspace folder (where its manifest lies).</summary>
        private string GetWorkbookPath(dynamic project) => GetExportPath(project);

        /// <summary>The host document the workspace manifest names for this project.</summary>
        private string GetProjectName(dynamic project) => GetProjectFilePath((object)project);

        /// <summary>The host application's kind, from the host document's extension (e.g. "xlsm").</summary>
        private string GetHostType(dynamic project)
        {
            string file = GetProjectFilePath((object)project);
            return string.IsNullOrEmpty(file) ? null : Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
        }

        /// <summary>A locked project cannot be exported: its code cannot be read.</summary>
        private void ProtectVBProject(dynamic project)
        {
            if (IsProjectLocked(project))
            {
                throw new InvalidOperationException("VBA 工程已锁定，无法导出");
            }
        }

        /// <summary>The host document whose project is exported.</summary>
        private string UnprotectVBProject(dynamic project) => GetProjectFilePath((object)project);

        /// <summary>Null when the project can be exported, else why not (a document never saved has
        /// no path to name its workspace after).</summary>
        private string ExportModules(string hostFile, string projectName)
        {
            return string.IsNullOrEmpty(hostFile) || string.IsNullOrEmpty(projectName) ? "请先保存文档后再导出" : null;
        }

        /// <summary>Whether the component is of a kind that is exported and its project has a workspace folder.</summary>
        private bool NeedsExport(dynamic component)
        {
            int type = component.Type;
            return (type == 1 || type == 2 || type == 3 || type == 100) && GetExportPath((object)component.Collection.Parent) != null;
        }

        /// <summary>Exports one component into its project's workspace folder.</summary>
        private void ExportModule(dynamic component)
        {
            pendingExportFolder = GetExportPath((object)component.Collection.Parent);
            pendingExport = new VbaProject { Modules = new Dictionary<string, ModuleInfo>() };
            ExportModule(component, pendingExportFolder, pendingExport);
        }

        /// <summary>True while the component's exported file is not on disk.</summary>
        private bool IsExportPending(dynamic component)
        {
            string name = component.Name;
            ModuleInfo info;
            return pendingExport == null || !pendingExport.Modules.TryGetValue(name, out info) || !File.Exists(Path.Combine(pendingExportFolder, info.File));
        }

        /// <summary>Imports one manifest entry; unless told to skip it, an entry whose module already
        /// exists is refused.</summary>
        private bool ImportOneEntry(dynamic project, string folder, ModuleInfo info, bool skipNameExistsCheck)
        {
            if (info == null || (!skipNameExistsCheck && ModuleExists(project, info.Name)))
            {
                return false;
            }
            return ImportComponent(project, folder, info);
        }

        /// <summary>The module name a file stands for: its name without the extension.</summary>
        private string GetModuleKey(string folder, string filePath) => Path.GetFileNameWithoutExtension(filePath);

        /// <summary>Imports a file from under the workspace folder and records it in the manifest
        /// (when one is given); its kind comes from its folder and extension.</summary>
        private bool ImportAndRecordModule(dynamic project, string folder, string filePath, string moduleName, VbaProject manifest)
        {
            string relativePath = GetRelativePath(folder, filePath);
            return relativePath != null && TryImportModule(project, folder, filePath, relativePath, manifest);
        }

        /// <summary>Returns the name of the component to import into: the existing one of that name,
        /// or a new component of the given type named so.</summary>
        private string CreateComponent(dynamic project, string moduleName, int componentType)
        {
            try
            {
                return project.VBComponents.Item(moduleName).Name;
            }
            catch (Exception)
            {
            }
            dynamic component = project.VBComponents.Add(componentType);
            component.Name = moduleName;
            return component.Name;
        }

        /// <summary>A module listed in the manifest but missing from the project: it is created by
        /// its recorded type and then filled from its file.</summary>
        private bool CreateMergedModule(dynamic project, ModuleInfo module, string folder)
        {
            dynamic component = ImportClassModule(project, module);
            return component != null && component.Name == module.Name && ImportModuleFile(project, module, folder);
        }

        // Connect's names for the manager's jobs; each hands on to the member that does the work.

        public List<VbaModuleInfo> EnumerateVbaModules(object project) => GetAllModules(project);

        public List<VbaModuleInfo> ModuleManager(object project) => GetAllModules(project);

        /// <summary>Removes a module (its workspace files go to a backup folder first).</summary>
        public VbaOperationResult Execute(object project, string moduleName) => DeleteModule(project, moduleName);

        public VbaOperationResult ResolveModule(object project, string moduleName) => DeleteModule(project, moduleName);

        /// <summary>Creates the module with this code, or replaces the code of the module of that name.</summary>
        public VbaOperationResult CheckAndSyncModuleResult(object project, string moduleName, VbaModuleType moduleType, string code)
        {
            if (!ModuleExists(project, moduleName))
            {
                return CreateModule(project, moduleName, moduleType, code);
            }
            bool replaced = SetModuleCode(project, moduleName, code);
            return new VbaOperationResult { ModuleName = moduleName, Success = replaced, Error = replaced ? null : "无法写入模块代码" };
        }

        public bool ExportVbaModulesToLocal(object project) => ExportProject(project);

        public bool EnsureProjectExportFolder(object project, out string errorMessage, string exportPath, bool onlyIfWorkspaceMissing) => ExportProject(project, out errorMessage, exportPath, onlyIfWorkspaceMissing);

        public bool ImportFromWorkspace(object project, string workspacePath) => ImportProject(project, workspacePath);

        public bool ImportComponentFile(object project, string filePath) => ImportModuleByPath(project, filePath);

        public string GetWorkspacePath(object project) => GetExportPath(project);

        public string GetExportFolder(object project) => GetExportPath(project);

        public string GetExportedWorkspacePath(object project) => GetExportPath(project);

        public string GetPersistentVSExportFolder(object project) => GetExportPath(project);

        public string GetProjectExportFolder(object project) => GetExportPath(project);

        public string ResolveGitRepoPath(object project) => GetExportPath(project);

        public string GetHostDocumentPath(object project) => GetProjectFilePath(project);

        public string GetModuleType(object project) => GetProjectFilePath(project);

        /// <summary>The folder that holds the project's host document.</summary>
        public string GetProjectPath(object project)
        {
            string file = GetProjectFilePath(project);
            return string.IsNullOrEmpty(file) ? null : Path.GetDirectoryName(file);
        }

        public string GetComponentName(object component) => ((dynamic)component).Name;

        /// <summary>The name of the component whose code pane is active in the editor.</summary>
        public string GetActiveVbComponentName(object editor)
        {
            dynamic module = GetActiveCodeModule() ?? GetActiveFirstCodeModule();
            return module == null ? null : (string)module.Parent.Name;
        }

        private static class TypeBindingSites
        {
            public static CallSite<Func<CallSite, Type, object, object>> ActivateType;

            public static CallSite<Func<CallSite, Type, object, object>> ResolveType;

            public static CallSite<Func<CallSite, object, object>> ReadTypeName;

            public static CallSite<Func<CallSite, object, object>> ReadTypeCode;

            public static CallSite<Func<CallSite, object, object>> ReadTypeInfo;

            public static CallSite<Func<CallSite, object, object>> ReadTypeSize;

            public static CallSite<Func<CallSite, object, object>> ReadTypeKind;
        }

        private static class InteropValueSites
        {
            public static CallSite<Func<CallSite, Type, object, IntPtr>> GetSizeOf;

            public static CallSite<Func<CallSite, object, object>> ReadTag;

            public static CallSite<Func<CallSite, object, object>> ReadHeader;

            public static CallSite<Func<CallSite, object, object>> ReadLength;

            public static CallSite<Func<CallSite, object, object>> ReadPayload;

            public static CallSite<Func<CallSite, object, object>> ReadOffset;
        }
    }

    /// <summary>The editor object the module manager was built from; kept for the manager's lifetime.</summary>
    internal sealed class VbaWorkbookRegistry
    {
        private readonly object editor;

        public VbaWorkbookRegistry(object editor)
        {
            this.editor = editor;
        }
    }
}

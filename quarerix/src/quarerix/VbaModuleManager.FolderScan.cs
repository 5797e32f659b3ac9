/*
 * Imports VBA components from a folder tree into a VBA project through a dynamic application
 * object, and records each one in a VbaProject model that can be saved as JSON. ImportFromFolders
 * scans three subfolders of the root, each with its own file pattern. It turns every match into a
 * normalized root-relative path and passes it to TryImportModule unless the shared importedFiles
 * set already holds that path. TryImportModule picks the component kind from the path, checks the
 * name, then creates and imports the component. SaveProject writes the project out as indented
 * JSON.
 */
namespace quarerix
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Microsoft.Vbe.Interop;
    using Newtonsoft.Json;

    /// <summary>
    /// VBA模块管理器 - 专门处理VBA模块的导入、导出和管理
    /// </summary>
    public partial class VbaModuleManager
    {
        #region 父模块(Application方法)

        /// <summary>
        /// Returns how many files this call imported. importedFiles belongs to the caller and is
        /// added to here, so paths imported earlier, or matched by more than one scan, are counted
        /// only once.
        /// </summary>
        private int ImportFromFolders(dynamic application, string rootPath, VbaProject project, HashSet<string> importedFiles)
        {
            int importedCount = 0;
            // The folder name and search pattern come from StringTable.dkd. A missing folder is
            // skipped rather than treated as an error.
            string moduleFolder = Path.Combine(rootPath, StringTable.dkd(-281343431));
            if (Directory.Exists(moduleFolder))
            {
                // AllDirectories includes nested subfolders, and the relative path keeps that
                // subfolder part.
                foreach (string moduleFile in Directory.GetFiles(moduleFolder, StringTable.dkd(-281454296), SearchOption.AllDirectories))
                {
                    // An exception from one file is dropped and the loop moves on. That file is
                    // neither counted nor added to importedFiles.
                    try
                    {
                        string relativePath = GetRelativePath(rootPath, moduleFile);
                        if (string.IsNullOrEmpty(relativePath)) continue;
                        relativePath = NormalizePath(relativePath);
                        // The lookup uses the NormalizePath form, which is the same key added
                        // below and the same form TryImportModule stores in ModuleInfo.File.
                        if (importedFiles.Contains(relativePath)) continue;

                        if (TryImportModule(application, rootPath, moduleFile, relativePath, project))
                        {
                            // Only successful imports are recorded, so a file that failed can be
                            // tried again by a later call.
                            importedFiles.Add(relativePath);
                            importedCount++;
                        }
                    }
                    catch (Exception) { }
                }
            }

            // Same steps as the first scan, with a different folder and pattern.
            string classFolder = Path.Combine(rootPath, StringTable.dkd(-281343436));
            if (Directory.Exists(classFolder))
            {
                foreach (string classFile in Directory.GetFiles(classFolder, StringTable.dkd(-281383864), SearchOption.AllDirectories))
                {
                    try
                    {
                        string relativePath = GetRelativePath(rootPath, classFile);
                        if (string.IsNullOrEmpty(relativePath)) continue;
                        relativePath = NormalizePath(relativePath);
                        if (importedFiles.Contains(relativePath)) continue;

                        if (TryImportModule(application, rootPath, classFile, relativePath, project))
                        {
                            importedFiles.Add(relativePath);
                            importedCount++;
                        }
                    }
                    catch (Exception) { }
                }
            }

            // Third scan; its files are handled by the isForm branch of TryImportModule.
            string formFolder = Path.Combine(rootPath, StringTable.dkd(-281343339));
            if (Directory.Exists(formFolder))
            {
                foreach (string formFile in Directory.GetFiles(formFolder, StringTable.dkd(-281454346), SearchOption.AllDirectories))
                {
                    try
                    {
                        string relativePath = GetRelativePath(rootPath, formFile);
                        if (string.IsNullOrEmpty(relativePath)) continue;
                        relativePath = NormalizePath(relativePath);
                        if (importedFiles.Contains(relativePath)) continue;

                        if (TryImportModule(application, rootPath, formFile, relativePath, project))
                        {
                            importedFiles.Add(relativePath);
                            importedCount++;
                        }
                    }
                    catch (Exception) { }
                }
            }

            return importedCount;
        }

        /// <summary>
        /// 智能添加模块到VBA工程
        /// </summary>
        private bool TryImportModule(dynamic application, string rootPath, string filePath, string relativePath, VbaProject project)
        {
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(relativePath)) return false;
            // Guards against a file removed between the directory scan and the import.
            if (!File.Exists(filePath)) return false;

            string normalizedPath = NormalizePath(relativePath);
            string moduleType;
            int componentType;
            bool isForm = false;
            
            // The kind is decided from the relative path alone. Both prefix and suffix must match,
            // ignoring case. A path that fits none of the three pairs returns false.
            if (normalizedPath.StartsWith(StringTable.dkd(-281454367), StringComparison.OrdinalIgnoreCase) && normalizedPath.EndsWith(StringTable.dkd(-281343423), StringComparison.OrdinalIgnoreCase))
            {
                moduleType = StringTable.dkd(-281383422);
                componentType = (int)vbext_ComponentType.vbext_ct_StdModule;
            }
            else if (normalizedPath.StartsWith(StringTable.dkd(-281454382), StringComparison.OrdinalIgnoreCase) && normalizedPath.EndsWith(StringTable.dkd(-281343398), StringComparison.OrdinalIgnoreCase))
            {
                moduleType = StringTable.dkd(-281384449);
                componentType = (int)vbext_ComponentType.vbext_ct_ClassModule;
            }
            else if (normalizedPath.StartsWith(StringTable.dkd(-281468807), StringComparison.OrdinalIgnoreCase) && normalizedPath.EndsWith(StringTable.dkd(-281342993), StringComparison.OrdinalIgnoreCase))
            {
                moduleType = StringTable.dkd(-281331651);
                componentType = (int)vbext_ComponentType.vbext_ct_MSForm;
                // isForm is passed on to ImportComponent.
                isForm = true;
            }
            else
            {
                return false;
            }

            string moduleName = Path.GetFileNameWithoutExtension(filePath);
            // A name that fails ValidateModuleName is rejected before any component is created.
            if (!ValidateModuleName(moduleName).IsValid) return false;

            // The name returned by CreateComponent, not moduleName, becomes ModuleInfo.Name and
            // the key in project.Modules.
            var componentName = CreateComponent(application, moduleName, componentType);
            var moduleInfo = new ModuleInfo();
            moduleInfo.Name = componentName;
            moduleInfo.Type = moduleType;
            moduleInfo.File = normalizedPath;
            moduleInfo.LastModified = DateTime.UtcNow;
            var imported = ImportComponent(application, rootPath, moduleInfo, isForm);
            if (imported)
            {
                // If project or its Modules is null, the import still returns true but is not
                // recorded. An existing entry with the same name is overwritten.
                if (project?.Modules != null)
                    project.Modules[componentName] = moduleInfo;
            }

            return imported;
        }

        /// <summary>
        /// 保存VBA数据到JSON文件
        /// </summary>
        private void SaveProject(string jsonPath, VbaProject project)
        {
            try
            {
                // Nothing is written for an empty path or a null project. Any write error is
                // swallowed, so the caller gets no signal of failure.
                if (string.IsNullOrEmpty(jsonPath) || project == null) return;
                string json = JsonConvert.SerializeObject(project, Formatting.Indented);
                // UTF8Encoding(false) writes no byte order mark, and File.WriteAllText replaces
                // any existing file.
                File.WriteAllText(jsonPath, json, new UTF8Encoding(false));
            }
            catch (Exception) { }
        }
        #endregion
    }
}

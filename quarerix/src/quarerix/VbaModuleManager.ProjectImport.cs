/*
 * Checks a file path against a format and imports VBA projects, with the shorter import overloads
 * filling in the active project or GetExportPath before reaching the two-argument ImportProject.
 * That method reads a UTF-8 JSON manifest from the directory and imports each listed module. It
 * then passes the normalized file paths it imported to ImportFromFolders. The manifest is
 * rewritten only when that folder pass imports something.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace quarerix
{
    public partial class VbaModuleManager
    {
        /// <summary>
        /// 校验文件路径和格式：有问题时返回提示信息，否则返回 null。
        /// </summary>
        internal static string GetFileValidationMessage(string filePath, string format)
        {
            // Compared case-insensitively; this decides which message a bad path gets and whether
            // the extension check runs.
            var matchesFormat = string.Equals(format, StringTable.dkd(-281339356), StringComparison.OrdinalIgnoreCase);
            // A blank path gets an empty extension here instead of calling Path.GetExtension,
            // whose null result would make ToLowerInvariant throw.
            var extension = string.IsNullOrWhiteSpace(filePath) ? string.Empty : Path.GetExtension(filePath).ToLowerInvariant();
            // A relative path, a blank path or a path with no extension, such as a rooted folder
            // name, gets one of two messages, chosen by the format.
            if (string.IsNullOrWhiteSpace(filePath) || !Path.IsPathRooted(filePath) || string.IsNullOrEmpty(extension))
            {
                return matchesFormat ? StringTable.dkd(-281453568) : StringTable.dkd(-281453427);
            }
            if (matchesFormat)
            {
                // Only for the matching format, these five lowercased extensions are refused, and
                // the message includes the extension found.
                if (extension == StringTable.dkd(-281401673) || extension == StringTable.dkd(-281401709) || extension == StringTable.dkd(-281452765) ||
                    extension == StringTable.dkd(-281452778) || extension == StringTable.dkd(-281452771))
                    return StringTable.dkd(-281452800) + extension + StringTable.dkd(-281452803);
            }
            // Null means the path passed every check.
            return null;
        }


        public bool ExportProject(string exportPath = null)
        {
            return ExportProject(GetActiveProject(), exportPath);
        }

        public bool ImportProject(dynamic vbProject)
        {
            if (vbProject == null)
                return false;
            try
            {
                // Any exception from GetExportPath or the import becomes false.
                return ImportProject(vbProject, GetExportPath(vbProject));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// VBA 导入：把目录里的脚本导入当前打开的工程
        /// </summary>
        public bool ImportProject()
        {
            return ImportProject(GetActiveProject());
        }

        /// <summary>
        /// VBA 导入：指定目录
        /// </summary>
        public bool ImportProject(string importPath)
        {
            return ImportProject(GetActiveProject(), importPath);
        }

        /// <summary>
        /// VBA 导入：指定工程和目录
        /// </summary>
        public bool ImportProject(dynamic vbProject, string importPath)
        {
            if (vbProject == null)
                return false;
            if (string.IsNullOrEmpty(importPath) || !Directory.Exists(importPath))
                return false;
            try
            {
                var manifestPath = Path.Combine(importPath, StringTable.dkd(-281342312));
                if (!File.Exists(manifestPath))
                    return false;
                var moduleWrapper =
                    JsonConvert.DeserializeObject<VbaProject>(File.ReadAllText(manifestPath, Encoding.UTF8));
                if (moduleWrapper == null)
                    return false;
                var totalImported = 0;
                // Holds case-insensitive normalized paths of modules that imported successfully
                // from the manifest.
                var importedModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (moduleWrapper.Modules == null)
                    moduleWrapper.Modules = new Dictionary<string, ModuleInfo>();
                // 主目录
                foreach (var codeEntry in moduleWrapper.Modules.Values)
                {
                    if (ImportOneEntry(vbProject, importPath, codeEntry, skipNameExistsCheck: true))
                    {
                        totalImported++;
                        // An entry with no File still counts as imported but adds no path to the
                        // set.
                        if (!string.IsNullOrEmpty(codeEntry?.File))
                            importedModules.Add(NormalizePath(codeEntry.File));
                    }
                }

                var directoryImported = ImportFromFolders(vbProject, importPath,
                    moduleWrapper, importedModules);
                if (directoryImported > 0)
                    SaveProject(manifestPath, moduleWrapper);
                totalImported += directoryImported;
                // Returns false when nothing imported, for example when the manifest and the
                // folders both yield 0.
                return totalImported > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

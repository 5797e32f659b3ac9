/*
 * Imports a VBA module file into a project, guided by a JSON record kept in the project's export
 * folder. It derives that folder and a sanitized module key from the path. With no record file, it
 * imports with a null record. Otherwise it re-imports the first recorded module whose name
 * matches. If none matches, it imports with the loaded record and saves the record on success.
 * Failures and exceptions yield false.
 */
using System;
using System.Collections.Generic;

namespace quarerix
{
    // 🎯 VBA模块管理类
    public partial class VbaModuleManager
    {
        // 🎯 导入VBA模块
        public bool ImportModuleByPath(dynamic vbProject, string filePath)
        {
            // A null project returns false before any file is touched.
            if ((vbProject == null))
            {
                return false;
            }
            try
            {
                dynamic projectname = GetExportPath(vbProject);
                dynamic moduleName = GetModuleKey(projectname, filePath);
                // An empty key means the path maps to no module, so nothing is imported.
                if (string.IsNullOrEmpty(moduleName))
                {
                    return false;
                }
                moduleName = SanitizeModuleName(moduleName);
                dynamic rar_file = System.IO.Path.Combine(projectname, StringTable.dkd(-281342312));
                if (!System.IO.File.Exists(rar_file))
                {
                    return (bool)ImportAndRecordModule(vbProject, projectname, filePath, moduleName, null);
                }
                // 读取 JSON 编码信息
                dynamic jsonContent = System.IO.File.ReadAllText(rar_file, System.Text.Encoding.UTF8);
                dynamic rarInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<VbaProject>(jsonContent);
                if ((rarInfo == null))
                {
                    return false;
                }
                if (rarInfo.Modules == null)
                {
                    // Gives the record an empty module map so the loop and the later save can run.
                    rarInfo.Modules = new Dictionary<string, ModuleInfo>();
                }

                foreach (var module in rarInfo.Modules.Values)
                {
                    dynamic recordedName = System.IO.Path.GetFileNameWithoutExtension(module.File);
                    dynamic matched = string.Equals(recordedName, moduleName, StringComparison.OrdinalIgnoreCase);
                    if (!matched)
                    {
                        // A second chance: the path ends with the recorded name after a character
                        // replacement.
                        if (!(matched || filePath.EndsWith(recordedName.Replace(StringTable.dkd(-281333376), StringTable.dkd(-281331086)), StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }
                    }
                    // The first match wins, and the record file is left unsaved.
                    return (bool)ImportComponent(vbProject, projectname, module);
                }

                dynamic imported = ImportAndRecordModule(vbProject, projectname, filePath, moduleName, rarInfo);
                if (imported)
                {
                    // The record is written back only after a successful import.
                    SaveProject(rar_file, rarInfo);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                // Any exception, such as malformed JSON, is reported as false.
                return false;
            }
        }
    }
}

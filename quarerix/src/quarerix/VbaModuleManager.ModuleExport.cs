/*
 * Exports one VBA component into a folder, picking a layout from its numeric type, then records it
 * in the project's module map. Code modules are written to a file under a type-specific subfolder,
 * while forms go to DeployToFolder in their own subfolder. Only a non-empty relative path leads to
 * a ModuleInfo entry, so any other type leaves the project unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace quarerix
{
    public partial class VbaModuleManager
    {
        private void ExportModule(dynamic component, string folder, VbaProject project, Dictionary<string, string> documentNames = null)
        {
            var name = component.Name;
            var moduleType = GetModuleTypeName(component.Type);
            string relativeFile = string.Empty;

            // The dynamic Type is cast to int so the switch can match constant cases; unmatched
            // values leave relativeFile empty.
            switch ((int)component.Type)
            {
                case 1:
                    // 标准模块
                    relativeFile = string.Format(StringTable.Get(-281453597), name);
                    WriteCodeToFile(component, Path.Combine(folder, StringTable.Get(-281343431), string.Format(StringTable.Get(-281453619), name)));
                    break;

                case 2:
                    // 类模块
                    relativeFile = string.Format(StringTable.Get(-281453633), name);
                    WriteCodeToFile(component, Path.Combine(folder, StringTable.Get(-281343436), string.Format(StringTable.Get(-281453689), name)));
                    break;

                case 3:
                    // 窗体
                    var formFolder = Path.Combine(folder, StringTable.Get(-281343339), name);
                    // The component name fills both format arguments.
                    relativeFile = string.Format(StringTable.Get(-281453687), name, name);
                    DeployToFolder(component, formFolder);
                    break;

                case 100:
                    // 文档模块（工作表 / ThisWorkbook）
                    string displayName = null;
                    // When the map is null or lacks the name, displayName stays null and is passed
                    // to FormatQualifiedName as-is.
                    if (documentNames != null)
                    {
                        documentNames.TryGetValue(name, out displayName);
                    }
                    string fileName = FormatQualifiedName(name, displayName);
                    relativeFile = StringTable.Get(-281453746) + fileName + StringTable.Get(-281343398);
                    WriteCodeToFile(component, Path.Combine(folder, StringTable.Get(-281294996), fileName + StringTable.Get(-281343398)));
                    break;
            }

            if (!string.IsNullOrEmpty(relativeFile))
            {
                // The indexer overwrites any entry with the same name, so exporting again replaces
                // it.
                project.Modules[name] = new ModuleInfo
                {
                    Name = name,
                    Type = moduleType,
                    File = relativeFile,
                    UiFile = null,
                    LastModified = DateTime.UtcNow
                };
            }
        }
    }
}

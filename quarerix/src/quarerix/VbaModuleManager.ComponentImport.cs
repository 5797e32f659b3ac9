/*
 * Imports one module's code into a VBA project. For one module type, chosen by a StringTable
 * value, it hands off to the form or module file importers. For every other type it reads the
 * source file, finds or creates the named component, and replaces all of that component's code
 * with the extracted text. Any exception is reported as false instead of being thrown.
 */
using Microsoft.Office.Core;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Windows.Automation;
using System.Windows.Forms;
using VBIDE = Microsoft.Vbe.Interop;

namespace quarerix
{
    public partial class VbaModuleManager
    {
        // 导入模块
        private bool ImportComponent(dynamic project, string folder, ModuleInfo info, bool preferFullUserFormImport = false)
        {
            try
            {
                // 文档对象模块：只能写入代码，名字和.bas同名
                if (info.Type == StringTable.Get(-281331651))
                {
                    // If the form import returns false, the code falls back to ImportModuleFile.
                    if (preferFullUserFormImport)
                    {
                        if (ImportFormFile(project, info, folder))
                        {
                            return true;
                        }
                    }
                    return ImportModuleFile(project, info, folder);
                }

                string path = Path.Combine(folder, info.File);
                if (!File.Exists(path))
                {
                    return false;
                }
                // The transformer's result is used when it is non-null; otherwise the raw file is
                // read with encoding detection.
                string code = FileTransformer.TransformFile(path, null, new Action<string>(MessageSinks.Instance.WriteInfo)) ?? FileReader.ReadTextDetectEncoding(path);

                // 直接使用 VBComponents 对象
                // 尝试按名称找到已存在的组件，找不到则新建
                dynamic component = null;
                // Item throws when no component has this name, so the catch creates one through
                // ImportClassModule.
                try { component = project.VBComponents.Item(info.Name); } catch { component = ImportClassModule(project, info); }

                if (component == null)
                {
                    return false;
                }
                // 获取目标模块的 CodeModule 属性
                dynamic codeModule = component.CodeModule;
                int lineCount = codeModule.CountOfLines;
                if (lineCount > 0)
                {
                    codeModule.DeleteLines(1, lineCount);
                }

                if (!string.IsNullOrEmpty(code))
                {
                    string text = extractCode_debug(code);
                    if (!string.IsNullOrEmpty(text))
                    {
                        codeModule.InsertLines(1, text);
                    }
                }
                // Empty code or an empty extraction still returns true and leaves the module
                // empty.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

using Extensibility;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Vbe.Interop;
using Office = Microsoft.Office.Core;
using VBIDE = Microsoft.Vbe.Interop;

namespace quarerix
{
    /// <summary>
    /// VBA 模块管理器类
    /// 负责VBA模块的导入、导出、管理等操作
    /// </summary>
    public partial class VbaModuleManager
    {
        /// <summary>
        /// 导入VBA模块文件到指定工作簿
        /// </summary>
        /// <param name="workbook">目标工作簿</param>
        /// <param name="module">VBA模块信息</param>
        /// <param name="importFolder">导入文件夹路径</param>
        /// <returns>导入是否成功</returns>
        private bool ImportModuleFile(dynamic workbook, ModuleInfo module, string importFolder)
        {
            try
            {
                string text = Path.Combine(importFolder, module.File);
                if (!File.Exists(text))
                {
                    return false;
                }
                // The transformed file content is used when it is non-null. Otherwise the raw file
                // text is read and encoded, so the code always works on encoded text.
                string text2 = FileTransformer.TransformFile(text, new Func<string, string>(ComDeployer.EncodeContent), new Action<string>(message => { })) ?? ComDeployer.EncodeContent(FileReader.ReadTextDetectEncoding(text));
                dynamic component = null;
                try
                {
                    // Item throws when no component has this name. The empty catch turns that case
                    // into null.
                    component = workbook.VBComponents.Item(module.Name);
                }
                catch
                {
                }
                if (component == null)
                {
                    // A module that does not exist yet is created through a separate path, so the
                    // cleanup below only runs on existing components.
                    return CreateMergedModule(workbook, module, importFolder);
                }
                dynamic codeModule = component.CodeModule;
                if (codeModule.CountOfLines > 0)
                {
                    // The existing code is cleared before the insert, so the result replaces the
                    // old contents instead of adding to them. When the file is empty or cleans
                    // down to nothing, the module is left blank and the method still returns true.
                    codeModule.DeleteLines(1, codeModule.CountOfLines);
                }
                if (!string.IsNullOrEmpty(text2))
                {
                    string code_debug = this.extractCode_debug(text2);
                    if (!string.IsNullOrEmpty(code_debug))
                    {
                        codeModule.InsertLines(1, code_debug);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 导入表单文件
        /// </summary>
        /// <param name="workbook">目标工作簿</param>
        /// <param name="module">VBA模块信息</param>
        /// <param name="importFolder">导入文件夹路径</param>
        /// <returns>导入是否成功</returns>
        private bool ImportFormFile(dynamic workbook, ModuleInfo module, string importFolder)
        {
            try
            {
                string text = Path.Combine(importFolder, module.File);
                string directoryName = Path.GetDirectoryName(text);
                string name = module.Name;
                string text2 = text;
                string text3 = Path.Combine(directoryName, name + ".frx");
                string text4 = Path.Combine(directoryName, name + ".frm.bas");
                if (!File.Exists(text2))
                {
                    return false;
                }
                FileTransformer.TransformFile(text2, new Func<string, string>(ComDeployer.EncodeContent), new Action<string>(message => { }));
                // A form is imported only when its .frx resource file sits next to it. The
                // .frm.bas companion is optional and is passed as null when it is missing.
                if (string.IsNullOrEmpty(directoryName) || !File.Exists(text3))
                {
                    return false;
                }
                FilePatcher patcher = new FilePatcher(this.hostObject);
                return patcher.ImportForm(name, text2, text3, File.Exists(text4) ? text4 : null, workbook);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 按模块类型新建VBA组件
        /// </summary>
        /// <param name="workbook">目标工作簿</param>
        /// <param name="module">VBA模块信息</param>
        /// <returns>新建的组件</returns>
        private dynamic ImportClassModule(dynamic workbook, ModuleInfo module)
        {
            try
            {
                int num;
                // Unknown type names fall back to 1, a standard module. A document module cannot be
                // added, so Add(100) throws and null comes back.
                switch (module.Type)
                {
                    case "ClassModule":
                        num = 2;
                        break;
                    case "Document":
                    case "ThisWorkbook":
                        num = 100;
                        break;
                    case "UserForm":
                        num = 3;
                        break;
                    default:
                        num = 1;
                        break;
                }
                dynamic dynamic = workbook.VBComponents.Add(num);
                // Document components are not renamed. Any other rename that fails, for example
                // because the name is already taken, keeps the default name and still returns the
                // component.
                if (module.Type != "Document")
                {
                    try
                    {
                        dynamic.Name = module.Name;
                    }
                    catch (Exception)
                    {
                    }
                }
                return dynamic;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// 提取VBA代码
        /// 清理和格式化导入的VBA代码
        /// </summary>
        /// <param name="content">原始VBA代码内容</param>
        /// <returns>清理后的代码</returns>
        private string extractCode_debug(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return content;
            }
            if (content[0] == '\uFEFF')
            {
                content = content.Substring(1);
            }
            // Removes every line that starts with "Attribute" followed by whitespace, such as
            // VB_Name headers from exported files, because inserting those lines into a code
            // module would make them ordinary code. The Multiline option lets ^ and $ match at
            // each line ($ before "\n", so a CRLF line's "\r" is taken with it), and the line break
            // itself stays behind as a blank line.
            content = Regex.Replace(content, "^Attribute\\s+[^\\r\\n]*\\r?$", string.Empty, RegexOptions.Multiline);
            // Converts CRLF, lone CR and LF all to CRLF. CR is turned into LF before LF is turned
            // into CRLF, so "a\r\nb\rc" becomes "a\r\nb\r\nc" and never "a\r\r\nb".
            return content.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
        }
    }
}

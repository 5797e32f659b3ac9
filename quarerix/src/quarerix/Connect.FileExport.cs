/*
 * Exports the modules of the active VBA project to a uniquely named JSON text file under the
 * project's VYM/VBA folder, then reports the outcome in a message box. The handler resolves the
 * project, gathers module data through ModuleHelper using the ExportContext's BuildJson callback,
 * and writes and summarizes the result.
 */
using Extensibility;
using Microsoft.Office.Core;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json.Linq;
using VBA = Microsoft.Vbe.Interop;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        private void ExportModulesToFile(CommandBarButton Ctrl, ref bool CancelDefault)
        {
            ExportContext context = new ExportContext();
            context.Owner = this;
            // Set before the try block so the button's default action stays suppressed even when
            // the export fails.
            CancelDefault = true;
            try
            {
                if (moduleManager == null)
                {
                    // Created on first use and kept on the instance for later clicks.
                    moduleManager = new VbaModuleManager(vbe);
                }

                context.Receiver = ResolveTargetProject();
                if (context.Receiver == null)
                {
                    throw new InvalidOperationException("No VBA project is currently open!");
                }

                dynamic content = ModuleHelper.GetProjectModules(context.Receiver, false, new Func<string, JObject>(context.BuildJson));
                // A millisecond timestamp plus a GUID keeps file names distinct even for repeated
                // exports within the same millisecond.
                string ts_path = Path.Combine((string)moduleManager.GetProjectPath(context.Receiver), "VYM", "VBA", $"{DateTime.Now:yyyyMMddHHmmssfff}-{Guid.NewGuid()}.ts");

                Directory.CreateDirectory(Path.GetDirectoryName(ts_path));
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(ts_path, content.ToString(), new System.Text.UTF8Encoding(false));

                // The icon follows the "success" flag: Information when true, Warning otherwise.
                MessageBox.Show("Export Success!\n" + content["name"] + "\nFiles:" + ((JArray)content["modules"]).Count + ",Edit:" + ((JArray)content["elements"]).Count + "\nUse VYM Command Page to load the file." + "\nSaved in\n" + ts_path,
                              "Notification",
                              MessageBoxButtons.OK,
                              (bool)content["success"] ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // GetBaseException reports the innermost exception's message rather than any
                // wrapper's.
                MessageBox.Show("Export Failed!\n" + ex.GetBaseException().Message, "Notification", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}

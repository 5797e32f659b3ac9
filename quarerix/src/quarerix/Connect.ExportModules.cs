/*
 * Exports the target VBA project to a file when a command bar button is clicked, then reports the
 * result in a message box. An ExportContext4 carries the host, the resolved project and two
 * strings read from the module manager. Its two BuildPayload overloads are passed as callbacks to
 * a PatchUtilities method that returns the payload. The payload is turned into text by a reflected
 * call and written under a folder rooted at the first string. Three array counts and a flag from
 * the payload then shape the summary message.
 */
using Microsoft.Office.Core;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Extensibility;

namespace quarerix
{
    /// <summary>
    /// The object for implementing an Add-in.
    /// 摘要:
    ///     外接程序 COM 接口。
    /// </summary>
    public partial class Connect : IDTExtensibility2
    {
        private void ExportModules(
      CommandBarButton button,
      ref bool cancelDefault) // 处理按钮点击事件：导出
        {
            ExportContext4 context = new ExportContext4();
            context.Host = this;
            // Set before the try, so the button's default action is suppressed whether the export
            // succeeds or fails.
            cancelDefault = true;

            try
            { if (this.moduleManager == null)
                    this.moduleManager = new VbaModuleManager(this.vbe);
                context.Sender = ResolveTargetProject();
                // A null project ends here, and the catch block shows the message.
                if (context.Sender == null)
                    throw new InvalidOperationException(StringTable.dkd(-281282536));
                context.AppName = (string)this.moduleManager.GetType().InvokeMember(StringTable.dkd(-281281549), BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, this.moduleManager, new object[] { context.Sender });
                context.AppVersion = (string)this.moduleManager.GetType().InvokeMember(StringTable.dkd(-281281562), BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, this.moduleManager, new object[] { context.Sender });
                // Dynamic typing lets the payload be indexed and reflected on below without a
                // compile-time type.
                dynamic payload = typeof(PatchUtilities).InvokeMember(StringTable.dkd(-281281555), BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, null, new object[]
                {
                    context.Sender,
                    null,
                    false,
                    new Func<string, string, string, JObject>(context.BuildPayload),
                    new Func<string, JObject>(context.BuildPayload)
                });
                // A new GUID gives each export its own file name.
                string path = Path.Combine(context.AppName, StringTable.dkd(-281344348), StringTable.dkd(-281343617), Guid.NewGuid().ToString(StringTable.dkd(-281344380)) + StringTable.dkd(-281306462));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                object content = payload.GetType().InvokeMember(StringTable.dkd(-281333359), BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, (object)payload, null);
                // UTF8Encoding(false) writes the text without a byte order mark.
                File.WriteAllText(path, (string)content, new UTF8Encoding(false));
                int size_project_components = ((JArray)payload[StringTable.dkd(-281342268)]).Count;
                int size_document_components = ((JArray)payload[StringTable.dkd(-281342287)]).Count;
                int size_declarations = ((JArray)payload[StringTable.dkd(-281342599)]).Count;
                string msg = $"{StringTable.dkd(-281281585)}{size_project_components}{StringTable.dkd(-281281602)}{
          size_document_components}{StringTable.dkd(-281281633)}{
          size_declarations}{StringTable.dkd(-281281668)}{path}";
                // The payload's boolean flag picks an information icon when true and a warning
                // icon when false.
                MessageBoxIcon icon = (bool)payload[StringTable.dkd(-281345495)] ? MessageBoxIcon.Asterisk : MessageBoxIcon.Exclamation;
                MessageBox.Show(msg, StringTable.dkd(-281298027), MessageBoxButtons.OK, icon);
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the TargetInvocationException that reflection adds, so
                // the underlying message is shown.
                MessageBox.Show(StringTable.dkd(-281281703) + ex.GetBaseException().Message, StringTable.dkd(-281298027), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }
    }
}

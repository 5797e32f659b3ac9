/*
 * Sends the VBA editor's cursor position to a connected peer as a file-open message built from the
 * bridge's project key. It returns early when submitting the selection fails, when no project key
 * is available, or when the active project and the project found from that key resolve to
 * different names. The line, column and top-line values are filtered by user settings before the
 * message is built and forwarded.
 */
using Extensibility;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using quarerix.UserConfig;
using Button = System.Windows.Forms.Button;
using CheckBox = System.Windows.Forms.CheckBox;
using Clipboard = System.Windows.Forms.Clipboard;
using ComboBox = System.Windows.Forms.ComboBox;
using msoAutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity;

namespace quarerix;

public partial class Connect : IDTExtensibility2
{
    private void SyncCursorPosition(string projectName,string moduleName,int? line, int? column, int? topLine, string regex)
    {
	    try
        {
            // Modules are synced first, so the selection submission and the project-key lookup
            // both work on current module state.
            Bridge?.SyncModules();
            if (!TrySubmitSelection())
                return;

            var moduleInfoJson = Bridge?.GetProjectKey();
            if (string.IsNullOrEmpty(moduleInfoJson))
                return;
            try
            {
                object activeProject = vbe.ActiveVBProject;
                object foundProject = FindProject(moduleInfoJson, out _);
                // The sync stops only when both names are non-empty and differ, ignoring case; if
                // either lookup throws, the check is skipped and syncing continues.
                if (activeProject != null && foundProject != null)
                {
                    var activeName = ResolveProjectName(Strings.dkd(-281392046), activeProject);
                    var foundName = ResolveProjectName(Strings.dkd(-281392039), foundProject);
                    if (!string.IsNullOrEmpty(activeName) && !string.IsNullOrEmpty(foundName) &&
                        !string.Equals(activeName, foundName, StringComparison.OrdinalIgnoreCase))
                    {
                        return; // Avoid conflict.
                    }
                }
            }
            catch (Exception ignore){}
            
            var syncLineno = AppSettings.Instance.LineNumberSyncEnabled;
            var syncOffset = AppSettings.Instance.CursorColumnSyncEnabled;
            var posline = (syncLineno || syncOffset) ? line : null;
            var poscolumn = syncOffset ? column : null;
            var topline = syncLineno ? topLine : null;
            var vba = SyncMessage.BuildFileOpenMessage(moduleInfoJson, projectName, null, moduleName, posline, poscolumn, topline);
            // The regex is carried in Content, which is set after the message is built.
            vba.Content = regex;
            ForwardMessage(vba);
        }
        catch (Exception ignore){}
    }

    /// <summary>
    /// Calls the static method named by methodName on PathResolver through a dynamic call site,
    /// passing the project. A null result becomes an empty string before it is converted to string.
    /// </summary>
    private static string ResolveProjectName(string methodName, object project)
    {
        var invoke = CallSite<Func<CallSite, Type, object, object>>.Create(
            Microsoft.CSharp.RuntimeBinder.Binder.InvokeMember(CSharpBinderFlags.None, methodName, null, typeof(Connect),
                new[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                }));
        var convert = CallSite<Func<CallSite, object, string>>.Create(
            Microsoft.CSharp.RuntimeBinder.Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(Connect)));
        return convert.Target(convert, invoke.Target(invoke, typeof(PathResolver), project) ?? string.Empty);
    }
}

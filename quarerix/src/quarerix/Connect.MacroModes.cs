using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Vbe.Interop;
using System.Collections;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// Picks one of three ways to run target by comparing command against fixed strings. It
        /// returns true only on a reported success and sets message on every path, including an
        /// unknown command or any exception.
        /// </summary>
        private bool ProcessCommand(string command, string target, IList<string> arguments, out string message)
        {
            message = null;
            // A null argument list becomes an empty list, so the runners below never receive null.
            List<object> argumentList = arguments == null ? new List<object>() : arguments.Cast<object>().ToList();
            try
            {
                if (command == StringTable.Get(-281296684))
                {
                    DynamicCallSites5.ContextState handle = DynamicCallSites5.FindRunningObjectByWindow(new IntPtr(vbe.MainWindow.HWnd));
                    var notFound = handle == null || handle.PrimaryValue == null;
                    // Searches by project path only when the editor's own window gives no usable
                    // handle and a path is known.
                    if (notFound && !string.IsNullOrWhiteSpace(projectPath))
                    {
                        handle = DynamicCallSites5.FindWindow(projectPath);
                    }
                    if (handle == null || handle.PrimaryValue == null)
                    {
                        message = StringTable.Get(-281296155);
                        return false;
                    }
                    var response = DynamicCallSites5.ExecuteMacroAndCollectDialogs(handle, projectPath, target, argumentList);
                    // A missing or false success entry in the response counts as failure.
                    object successValue; bool succeeded = response.TryGetValue(StringTable.Get(-281345495), out successValue) && Convert.ToBoolean(successValue);
                    object messageValue; message = response.TryGetValue(StringTable.Get(-281342616), out messageValue) ? Convert.ToString(messageValue) : null;
                    // When the response carries no text, a default message is built around target,
                    // worded by the outcome.
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        message = succeeded ? StringTable.Get(-281296893) + target + StringTable.Get(-281295882) : StringTable.Get(-281296893) + target + StringTable.Get(-281296214);
                    }
                    return succeeded;
                }
                if (command == StringTable.Get(-281296665))
                {
                    var host = FindRunningHost();
                    if (host == null) { message = StringTable.Get(-281296229); return false; }
                    object session = this.GetType().InvokeMember(StringTable.Get(-281296322), System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, this, new object[] { host, projectPath });
                    if (session == null) { message = StringTable.Get(-281296347) + projectPath; return false; }
                    string sessionName = null;
                    // Any failure reading or converting the session property leaves sessionName
                    // null, which the next check reports as a failure.
                    try { sessionName = (string)typeof(Convert).InvokeMember(StringTable.Get(-281333359), System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, null, new object[] { GetPropertyByName(session, StringTable.Get(-281345224)) }); } catch { }
                    if (string.IsNullOrWhiteSpace(sessionName)) { message = StringTable.Get(-281293336); return false; }
                    string macroName = StringTable.Get(-281338190) + sessionName + StringTable.Get(-281293379) + target;
                    // Slot 3 stands for a by-ref message parameter; InvokeMember writes by-ref
                    // results back into this array, so it is read again after the call.
                    object[] runArguments = new object[] { host, macroName, argumentList, message };
                    object ran = this.GetType().InvokeMember(StringTable.Get(-281293406), System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, this, runArguments);
                    message = runArguments[3] as string;
                    // If the invoked method returns null or a non-bool, this cast throws and the
                    // catch below turns it into a failure.
                    return (bool)ran;
                }
                if (command == StringTable.Get(-281296677))
                {
                    object application = GetActiveApplication();
                    if (application == null) { message = StringTable.Get(-281293399); return false; }
                    string documentPath = null;
                    // If either property is missing, the exception is swallowed and documentPath
                    // stays null.
                    try { documentPath = GetPropertyByName(GetPropertyByName(application, StringTable.Get(-281293499)), StringTable.Get(-281293486)) as string; } catch { }
                    if (!string.IsNullOrWhiteSpace(projectPath))
                    {
                        // The active document must match projectPath only when a project path is
                        // set; otherwise any active application is used.
                        if (string.IsNullOrWhiteSpace(documentPath) || !PathResolver.ArePathsEquivalent(documentPath, projectPath))
                        { message = StringTable.Get(-281293506) + projectPath; return false; }
                    }
                    // For a qualified target, only the text after the last '.' is passed as the
                    // procedure name.
                    string procedureName = target.Contains(StringTable.Get(-281341237)) ? target.Substring(target.LastIndexOf('.') + 1) : target;
                    object[] runArguments = new object[] { application, procedureName, argumentList, message };
                    object ran = this.GetType().InvokeMember(StringTable.Get(-281293557), System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, this, runArguments);
                    message = runArguments[3] as string;
                    return (bool)ran;
                }
                message = StringTable.Get(-281293570) + command; return false;
            }
            catch (Exception ex)
            {
                // No exception escapes; its text is appended to a fixed prefix.
                message = StringTable.Get(-281293611) + ex.Message; return false;
            }
        }

        /// <summary>
        /// Late-bound read of a public instance property; this throws when target is null or has no
        /// such property.
        /// </summary>
        private static object GetPropertyByName(object target, string name)
        {
            return target.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, target, null);
        }
    }
}

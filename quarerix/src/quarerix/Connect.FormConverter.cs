using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Extensibility;
using Office = Microsoft.Office.Core;
using Microsoft.Vbe.Interop;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        private void OnExportClick(Office.CommandBarButton button, ref bool cancelDefault)
        {
            string errorText = null;
            string failureText = null;
            var context = new ExportContext3();
            context.Host = this;
            // Setting cancelDefault to true stops the host from running the button's default
            // action.
            cancelDefault = true;
            // Only one export may run at a time; a click during a running export returns here
            // without showing a progress window. This method clears the flag only on failure.
            if (Interlocked.CompareExchange(ref exportInProgress, 1, 0) != 0)
            {
                return;
            }
            context.Progress = ProgressWindow.Show();
            context.Stage = Strings.Get(-281391111);
            context.Scope = Strings.Get(-281391150);
            context.Category = Strings.Get(-281391150);
            context.Label = Strings.Get(-281391163);
            context.Detail = HostDiagnostics.GetHostInfo();
            try
            {
                context.Timer = Stopwatch.StartNew();
                object component = vbe.SelectedVBComponent;
                // A missing selection and a component of any other type both end in the same
                // error.
                if (component == null || Convert.ToInt32(GetLateBound(component, Strings.Get(-281345310))) != 3)
                {
                    throw new InvalidOperationException(Strings.Get(-281391180));
                }

                string componentName = (string)GetLateBound(component, Strings.Get(-281345224));
                context.Scope = componentName;
                context.Stage = Strings.Get(-281391227);
                object project = InvokeLateBound(this, Strings.Get(-281391236), new object[] { component }, null);
                if (project == null)
                {
                    throw new InvalidOperationException(Strings.Get(-281391261));
                }

                // Created on first use and reused by later clicks.
                if (moduleManager == null)
                {
                    moduleManager = new VbaModuleManager(vbe);
                }

                context.Stage = Strings.Get(-281391292);
                string folder = (string)InvokeLateBound(moduleManager, Strings.Get(-281391297), new object[] { project }, null);
                context.Category = folder;
                context.Progress.UpdateStatus(Strings.Get(-281391326), 15);

                // The project is saved only when its folder fails IsProjectFolder, so the export
                // always has a folder on disk to write into.
                if (!IsProjectFolder(folder))
                {
                    context.Stage = Strings.Get(-281391333);
                    // Late-bound by-ref arguments come back through the array, so the failure text
                    // is read from slot 2 after the call, not from the local.
                    object[] saveArgs = new object[] { true, project, failureText, folder };
                    bool saved = (bool)InvokeLateBound(moduleManager, Strings.Get(-281391376), saveArgs, new string[] { Strings.Get(-281391385) });
                    failureText = (string)saveArgs[2];
                    if (!saved)
                    {
                        throw new InvalidOperationException(failureText ?? Strings.Get(-281391400));
                    }

                    // The folder is read again because saving can change where the project lives.
                    folder = (string)InvokeLateBound(moduleManager, Strings.Get(-281391427), new object[] { project }, null);
                    context.Category = folder;
                }

                context.Stage = Strings.Get(-281391456);
                // As with the save call, the error text is returned in slot 3 of this array.
                object[] exportArgs = new object[] { project, folder, Strings.Get(-281391478), errorText };
                bool exported = (bool)InvokeLateBound(this, Strings.Get(-281391481), exportArgs, null);
                errorText = (string)exportArgs[3];
                if (!exported)
                {
                    throw new InvalidOperationException(errorText);
                }

                LogWriter.WriteLog(Strings.Get(-281391507) + context.Timer.ElapsedMilliseconds.ToString() + Strings.Get(-281299483));
                context.Progress.UpdateStatus(Strings.Get(-281391566), 35);

                context.Stage = Strings.Get(-281391609);
                string toolPath = Path.Combine(Path.GetDirectoryName(typeof(Connect).Assembly.Location), Strings.Get(-281306384));
                if (!File.Exists(toolPath))
                {
                    throw new FileNotFoundException(Strings.Get(-281392648), toolPath);
                }

                // CreateDirectory does nothing when the directory already exists and creates any
                // missing parents.
                string outputDirectory = Path.Combine(folder, Strings.Get(-281344348), Strings.Get(-281392709));
                Directory.CreateDirectory(outputDirectory);
                // A new GUID for each run keeps runs from overwriting each other's result file.
                context.ResultPath = Path.Combine(outputDirectory, Guid.NewGuid().ToString(Strings.Get(-281344380)) + Strings.Get(-281306462));
                context.Label = context.ResultPath;

                var startInfo = new ProcessStartInfo(toolPath)
                {
                    WorkingDirectory = folder,
                    Arguments = Strings.Get(-281392728) + QuoteArgument(Strings.Get(-281392757) + componentName) + Strings.Get(-281392773) + QuoteArgument(context.ResultPath) + Strings.Get(-281392787),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                context.StartInfo = startInfo;

                // The converter runs off the click's thread so the editor stays responsive.
                // IsBackground means this thread does not keep the host process alive on exit.
                var thread = new Thread(new ThreadStart(context.Run));
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            catch (Exception ex)
            {
                // The window is closed and the flag released before the report is shown, so a new
                // export can start again.
                context.Progress.MarkClosed();
                Interlocked.Exchange(ref exportInProgress, 0);
                ErrorReporter.ReportError(ex, context.Stage, context.Scope, context.Category, context.Label, context.Detail);
            }

        }

        private static object GetLateBound(object target, string member)
        {
            return target.GetType().InvokeMember(member, BindingFlags.GetProperty, null, target, null);
        }

        private static object InvokeLateBound(object target, string member, object[] args, string[] namedParameters)
        {
            // NonPublic is included so private methods of this class can also be invoked by name.
            return target.GetType().InvokeMember(member, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, target, args, null, null, namedParameters);
        }

        private static string QuoteArgument(string quote)
        {
            string text = Regex.Replace(quote, Strings.Get(-281392828), Strings.Get(-281392823));
            // Under Windows argument parsing, backslashes directly before a closing quote escape
            // it. Each trailing backslash is therefore doubled: a value ending in one backslash
            // ends in two, followed by the quote.
            string trimmed = text.TrimEnd(new char[] { '\\' });
            return Strings.Get(-281345888) + trimmed + new string('\\', (quote.Length - quote.TrimEnd(new char[] { '\\' }).Length) * 2) + Strings.Get(-281345888);
        }
    }
}

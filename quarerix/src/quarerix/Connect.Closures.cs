using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json.Linq;

namespace quarerix
{
    // The small closure classes Connect's pieces create: the shared lambdas (CallbackHolder), the
    // process handles and watchers, the editor launch and the host window probe.
    public partial class Connect
    {
        private sealed class CallbackHolder
        {
            internal static readonly CallbackHolder Default = new CallbackHolder();

            internal string ExceptionText(Exception error)
            {
                return error.GetType().Name + ": " + error.Message;
            }

            /// <summary>The start-up work queued once per process after the services start.</summary>
            internal Task RunStartupAsync()
            {
                Connect owner = GetInstance();
                if (owner == null)
                {
                    return Task.CompletedTask;
                }
                return Task.Run(() =>
                {
                    owner.ScheduleUpdate();
                    owner.RefreshButtonThrottled();
                });
            }

            /// <summary>A workbook found in the host application, as GET_SELECTION_PROMPT lists it.</summary>
            internal CellReference MapItem(DynamicCallSiteCache.CacheEntry entry)
            {
                return new CellReference { WorkbookName = entry.Name, SheetName = entry.SheetName, Address = entry.Address };
            }

            // The module text rules of OnCommandOne..FourClick (RunModuleSync writes back a changed text).
            private static readonly Regex TrailingBlanks = new Regex(@"[ \t]+(?=\r?$)", RegexOptions.Multiline);
            private static readonly Regex BlankLineRuns = new Regex(@"(\r?\n){3,}");

            /// <summary>Strips the blanks at the end of every line.</summary>
            internal string ReplacePatternOne(string code)
            {
                return TrailingBlanks.Replace(code, string.Empty);
            }

            /// <summary>Turns tabs into four spaces.</summary>
            internal string ReplacePatternTwo(string code)
            {
                return code.Replace("\t", "    ");
            }

            /// <summary>Keeps at most one empty line between two lines.</summary>
            internal string ReplacePatternThree(string code)
            {
                return BlankLineRuns.Replace(code, "\r\n\r\n");
            }

            /// <summary>Ends every line with CR LF, as the VBA editor does.</summary>
            internal string ReplacePatternFour(string code)
            {
                return Regex.Replace(code, @"\r?\n|\r", "\r\n");
            }

            internal void OnStatusChanged(ConnectionStatus status)
            {
                LogWriter.WriteLog("WebSocket status: " + status);
                GetInstance()?.RefreshButtonThrottled();
            }
        }

        private sealed class ProcessHandle
        {
            public Process Process;

            internal bool HasExited()
            {
                return Process.HasExited;
            }

            internal void Kill()
            {
                Process.Kill();
            }

            internal bool WaitForExit(int milliseconds)
            {
                return Process.WaitForExit(milliseconds);
            }
        }

        /// <summary>The editor's main window, read on the watchdog's worker thread.</summary>
        private sealed class HostComState
        {
            public VBE Vbe;

            /// <summary>The window handle and 0, or IntPtr.Zero and 1 when it can't be read.</summary>
            internal Tuple<IntPtr, int> GetWindowInfo()
            {
                try
                {
                    return Tuple.Create(new IntPtr(Vbe.MainWindow.HWnd), 0);
                }
                catch (Exception)
                {
                    return Tuple.Create(IntPtr.Zero, 1);
                }
            }
        }

        /// <summary>Starts the editor on the project folder Name and records the process.</summary>
        private sealed class HostStarter
        {
            public string Name;
            public Connect Owner;

            internal bool Launch()
            {
                string editorPath = Owner.ResolveInstallLocation(new StringBuilder())?.GetLabel();
                if (string.IsNullOrEmpty(editorPath) || !File.Exists(editorPath))
                {
                    return false;
                }
                Process process = Process.Start(new ProcessStartInfo(editorPath, "\"" + Name + "\"") { UseShellExecute = false });
                if (process == null)
                {
                    return false;
                }
                Owner.OnProcessLaunched(Name, process);
                return true;
            }
        }

        /// <summary>Forgets a launched editor's process id once it exits.</summary>
        private sealed class ProcessExitWatcher
        {
            public Process Process;

            internal void WatchExit()
            {
                try
                {
                    int id = Process.Id;
                    Process.WaitForExit();
                    Connect owner = GetInstance();
                    if (owner != null)
                    {
                        owner.ForgetProcess(id);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private void ForgetProcess(int processId)
        {
            foreach (KeyValuePair<string, int> entry in ProcessIds.ToList())
            {
                if (entry.Value == processId)
                {
                    ProcessIds.Remove(entry.Key);
                }
            }
        }
    }
}

/*
 * Holds state objects for Connect's background work: importing module files, starting services,
 * saving a setting, running an external export process, the gated workbook-open load, building
 * JSON result payloads, dispatching prompts, guarded function calls, update checks and name
 * matching. Each class carries the Connect instance and the inputs one job needs, and a single
 * method runs the job, often on another thread or as a callback. Several jobs release a shared
 * Connect flag (exportInProgress, loadInProgress, invocationBusy) in a finally block, so the next
 * job of that kind can start even after a failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Extensibility;
using Newtonsoft.Json.Linq;
using quarerix.UserConfig;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        private sealed partial class ModuleImportJob
        {
            internal void ImportModules()
            {
                try
                {
                    // A file that no longer exists is skipped without any error. An exception from
                    // one file ends the loop, so later files are not imported.
                    foreach (string fileName in FileNames)
                    {
                        string filePath = Path.Combine(FolderPath, fileName);
                        if (!File.Exists(filePath))
                        {
                            continue;
                        }

                        VbaModuleManager manager = Host.Owner.moduleManager;
                        if (manager != null)
                        {
                            manager.ImportComponentFile((dynamic)Component, filePath);
                        }

                        // The name is taken from the file name without its extension (for example
                        // "Sheet1.bas" gives "Sheet1"). It is recorded and announced whether or
                        // not a module manager was present.
                        string moduleName = Path.GetFileNameWithoutExtension(fileName);
                        if (!string.IsNullOrEmpty(moduleName))
                        {
                            Host.Target.GetImportedNames().Add(moduleName);
                            Host.Owner.Bridge?.NotifyModuleImported(moduleName);
                        }
                    }

                    Host.Target.SetResult(true);
                    Host.Target.SetResult(Strings.Get(-281309830));
                }
                catch (Exception ex)
                {
                    Host.Target.SetResult(Strings.Get(-281309861) + ex.Message);
                }
                finally
                {
                    // The window is re-activated whether the import succeeded or failed.
                    Host.Owner.ActivateWindowAsync(Handle);
                }
            }
        }

        private sealed class ConnectClosure
        {
            public Connect Owner;
            public bool IsManualStart;
            public CancellationToken Cancellation;

            /// <summary>
            /// Any exception is logged, not rethrown, so a failed startup never faults the returned
            /// task.
            /// </summary>
            internal async Task StartServicesAsync()
            {
                try
                {
                    LogWriter.WriteLog(Strings.Get(-281312319));
                    if (!AppSettings.Instance.AutoStartServices)
                    {
                        LogWriter.WriteLog(Strings.Get(-281312378));
                        return;
                    }

                    if (IsManualStart)
                    {
                        LogWriter.WriteLog(Strings.Get(-281312487));
                    }

                    // The external host is only ensured on an automatic start. A
                    // ProcessOperationException from it is logged with the elapsed time and
                    // startup continues to RunStartupAsync.
                    if (!IsManualStart && AppSettings.Instance.PrefersExternalServerHost())
                    {
                        LogWriter.WriteLog(Strings.Get(-281312604));
                        Stopwatch stopwatch = LogWriter.StartTimer(Strings.Get(-281312715));
                        try
                        {
                            EnsureHostProcess();
                            LogWriter.LogElapsed(Strings.Get(-281312715), stopwatch, Strings.Get(-281312756));
                        }
                        catch (ProcessOperationException ex)
                        {
                            LogWriter.LogStopped(Strings.Get(-281312715), stopwatch, ex.Message);
                        }
                    }

                    await Owner.RunStartupAsync(Cancellation);
                }
                catch (Exception ex)
                {
                    LogWriter.WriteLog(Strings.Get(-281309709) + ex.Message);
                }
            }
        }

        private sealed class SettingSaveClosure
        {
            public Connect Host;
            public string SettingKey;
            public string SettingValue;

            internal void Save()
            {
                Host.Host.SaveSetting(SettingKey, SettingValue);
            }
        }

        private sealed class ExportContext3
        {
            public string Stage;
            public ProgressWindow Progress;
            public string Scope;
            public string Category;
            public string Label;
            public string Detail;
            public Connect Host;
            public ProcessStartInfo StartInfo;
            public string ResultPath;
            public Stopwatch Timer;

            /// <summary>
            /// Stage is updated before each step, so the error report names the step that failed.
            /// </summary>
            internal void Run()
            {
                try
                {
                    Stage = Strings.Get(-281310539);
                    using (Process process = Process.Start(StartInfo))
                    {
                        // A null process or one still running after 45000 ms (45 seconds) counts
                        // as a failure that names the result path.
                        if (process == null || !process.WaitForExit(45000))
                        {
                            throw new InvalidOperationException(Strings.Get(-281310564) + ResultPath + Strings.Get(-281310599));
                        }

                        Stage = Strings.Get(-281310640);
                        // A missing result file gives a null result, which is handled like an
                        // unsuccessful one.
                        JObject result = File.Exists(ResultPath) ? JObject.Parse(File.ReadAllText(ResultPath)) : null;
                        if (result == null || !result.Value<bool?>(Strings.Get(-281345495)).GetValueOrDefault())
                        {
                            // The message comes from the first of the two result keys that is
                            // present. If neither is present, or there is no result at all, a
                            // default text with ResultPath is used.
                            string message = (string)result?[Strings.Get(-281342616)]
                                ?? (string)result?[Strings.Get(-281342470)]
                                ?? Strings.Get(-281310665) + ResultPath;
                            InvalidOperationException error = new InvalidOperationException(message);
                            if (result != null)
                            {
                                // The raw JSON is attached to the exception's Data so the error
                                // report can include it.
                                error.Data[Strings.Get(-281306049)] = result.ToString();
                            }
                            throw error;
                        }

                        LogWriter.WriteLog(Strings.Get(-281310680) + Timer.ElapsedMilliseconds.ToString() + Strings.Get(-281299483));
                    }
                }
                catch (Exception ex)
                {
                    Progress.MarkClosed();
                    ErrorReporter.ReportError(ex, Stage, Scope, Category, Label, Detail);
                }
                finally
                {
                    Progress.MarkClosed();
                    // Resetting exportInProgress to 0 in finally lets a new export start after
                    // both success and failure.
                    Interlocked.Exchange(ref Host.exportInProgress, 0);
                }
            }
        }

        private async Task InitializeOnWorkbookOpenAsync(CancellationToken cancellationToken)
        {
            LogWriter.WriteLog(Strings.Get(-281299478));

            // Waits in 200 ms steps until this call changes loadInProgress from 0 to 1, so only
            // one load pipeline runs at a time.
            while (Interlocked.CompareExchange(ref loadInProgress, 1, 0) != 0)
            {
                try
                {
                    await Task.Delay(200, cancellationToken);
                }
                catch
                {
                    // Cancellation while waiting returns before the try block, so the finally does
                    // not clear a flag that another load still holds.
                    LogWriter.WriteLog(Strings.Get(-281299543));
                    return;
                }
            }

            Stopwatch pipeline = Stopwatch.StartNew();
            try
            {
                LogWriter.WriteLog(Strings.Get(-281299614));
                int delayMs = GetLoadDelay();
                LogWriter.WriteLog(string.Format(Strings.Get(-281299697), delayMs));
                try
                {
                    await Task.Delay(delayMs, cancellationToken);
                }
                catch
                {
                    LogWriter.WriteLog(Strings.Get(-281299785));
                    return;
                }

                LogWriter.WriteLog(Strings.Get(-281299832));
                // An exception from RetryAsync skips the completion log and OnLoadCompleted, but
                // the finally still releases loadInProgress.
                await RetryAsync(cancellationToken, 5, 2000);

                pipeline.Stop();
                LogWriter.WriteLog(string.Format(Strings.Get(-281299895), pipeline.ElapsedMilliseconds));
                OnLoadCompleted();
            }
            finally
            {
                Interlocked.Exchange(ref loadInProgress, 0);
            }
        }

        private sealed class ExportContext4
        {
            public Connect Host;
            public dynamic Sender;
            public string AppName;
            public string AppVersion;

            internal JObject BuildPayload(string action, string name, string data)
            {
                return PatchUtilities.ApplyFilePatch(Sender, AppName, AppVersion, action, name, data);
            }

            /// <summary>
            /// Runs the command through the module manager and maps its Success, Message and Error
            /// into a JObject. The success, message and error entries use the same keys that
            /// ExportContext3 reads from its result file.
            /// </summary>
            internal JObject BuildPayload(string command)
            {
                dynamic result = Host.moduleManager.Execute(Sender, command);
                JObject payload = new JObject();
                payload[Strings.Get(-281345495)] = result.Success;
                payload[Strings.Get(-281342113)] = command;
                payload[Strings.Get(-281342616)] = result.Message;
                payload[Strings.Get(-281342470)] = result.Error;
                return payload;
            }
        }

        private sealed class ReportContext
        {
            public Connect Host;
            public ConcurrentQueue<ErrorPromptModel> WorkItems;
            public dynamic State;
            public uint Generation;
            public WaitCallback ProcessItemCallback;
            public WaitCallback DrainCallback;

            /// <summary>
            /// The unused parameter matches the WaitCallback signature, so this method can be
            /// queued directly.
            /// </summary>
            internal void Dispatch(object ignored)
            {
                Host.DispatchPrompts(State);
            }

            internal void Unregister(object ignored)
            {
                Host.UnregisterPrompts(State);
            }
        }

        private sealed class FunctionRunner<T>
        {
            public T Result;
            public Func<T> Producer;
            public bool Succeeded;
            public string Label;
            public Connect Host;

            /// <summary>
            /// Succeeded becomes true only when Producer returns without throwing. On failure,
            /// Result keeps its previous value and only the message is logged.
            /// </summary>
            internal void Run()
            {
                try
                {
                    Result = Producer();
                    Succeeded = true;
                }
                catch (Exception ex)
                {
                    LogWriter.LogMessage(Label + Strings.Get(-281329765) + ex.Message);
                }
                finally
                {
                    // invocationBusy is cleared in every case, so a failed call does not block
                    // later ones.
                    Interlocked.Exchange(ref Host.invocationBusy, 0);
                }
            }
        }

        private sealed class AutoUpdateCheckTask
        {
            public UpdateDownloader Updater;
            public AutoUpdaterForm UpdateForm;

            /// <summary>
            /// The release is fetched off the UI thread, and NotifyUpdate is then run on the form's
            /// thread through Invoke. If the fetch throws, Invoke is never reached and the
            /// exception goes to whoever awaits this task.
            /// </summary>
            internal async Task CheckForUpdatesAsync()
            {
                UpdateContext updateContext = new UpdateContext();
                updateContext.context = this;
                updateContext.Update = await Updater.FetchLatestReleaseAsync();
                UpdateForm.Invoke(new Action(updateContext.NotifyUpdate));
            }
        }

        private sealed class TraeConfig
        {
            private string traePath;

            public string TraePath
            {
                get { return traePath; }
                set { traePath = value; }
            }
        }

        private sealed class CandidateFilter
        {
            public string ExpectedName;

            /// <summary>
            /// Ordinal comparison that ignores case, so "Name" matches "NAME". Two null values also
            /// match.
            /// </summary>
            internal bool Matches(string name)
            {
                return string.Equals(name, ExpectedName, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}

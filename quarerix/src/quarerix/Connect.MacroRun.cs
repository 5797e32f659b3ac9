/*
 * Runs one test case by calling a named VBA procedure inside the host application and reports the
 * outcome through ExecuteCommand, along with any prompts caught during the run. RunPopupTestCase
 * first sends an empty name and three controlled modes straight to a report or to ProcessCommand.
 * Otherwise it gets the application object through DynamicCallSiteCache, may match an open
 * workbook against projectPath, and switches off two boolean application properties. It then
 * starts a ScanWorker polling thread, invokes the procedure and collects prompts into the queue
 * shared through ReportContext. The late-binding helpers at the end send every reflective call
 * through InvokeLateBound, so callers see the real exception.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Extensibility;
using Microsoft.Vbe.Interop;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// Each early return first reports through ExecuteCommand, keyed by the request's
        /// ProjectId.
        /// </summary>
        private void RunPopupTestCase(SyncMessage request)
        {
            ReportContext context = new ReportContext();
            context.Host = this;
            // The workspace binding is disposed when the using block ends; a blank request path
            // falls back to Bridge, which yields null when Bridge is null.
            using (SELRIZO.Shared.VbaErrorEvidenceStore.BindWorkspace(
                string.IsNullOrWhiteSpace(request.WorkspacePath) ? Bridge?.GetWorkspacePath() : request.WorkspacePath))
            {
            string caseId = request.ProjectId;
            string testFunctionName = request.ModuleName;
            List<string> functionArgs = request.MacroArgs;
            // The request id is stored before any branch, so it is already set for every
            // ExecuteCommand call below.
            asyncContext.Value = request.RequestId;
            if (string.IsNullOrEmpty(testFunctionName))
            {
                ExecuteCommand(caseId, false, Strings.Get(-281296636), null);
                return;
            }

            // A null HostType becomes empty, then is trimmed and lowercased; one alias is then
            // mapped onto another mode, so both take the same ProcessCommand path.
            string normalizedMode = (request.HostType ?? string.Empty).Trim().ToLowerInvariant();
            if (normalizedMode == Strings.Get(-281296655))
            {
                normalizedMode = Strings.Get(-281296665);
            }

            // In these three modes ProcessCommand does all the work, and its bool and out string
            // become the report, with no prompt list.
            if (normalizedMode == Strings.Get(-281296684) ||
                normalizedMode == Strings.Get(-281296665) ||
                normalizedMode == Strings.Get(-281296677))
            {
                string controlledResult;
                bool controlledOk = ProcessCommand(
                    normalizedMode,
                    testFunctionName,
                    functionArgs,
                    out controlledResult);
                ExecuteCommand(caseId, controlledOk, controlledResult, null);
                return;
            }

            // WorkItems starts as null so the outer catch can tell whether the prompt queue was
            // ever created.
            context.WorkItems = null;

            try
            {
                // The application object is looked up by the VBE main window handle; with no entry
                // or no Application, the case fails at once.
                DynamicCallSiteCache.CacheEntry entry = DynamicCallSiteCache.FromHandle(new IntPtr(vbe.MainWindow.HWnd));
                if (entry == null || entry.Application == null)
                {
                    ExecuteCommand(caseId, false, Strings.Get(-281296692), null);
                    return;
                }

                object excelApp = entry.Application;

                bool originalFirstSetting = true;
                bool originalSecondSetting = true;

                // The current foreground window is saved so the inner finally can give focus back;
                // if reading it fails, it stays Zero and the restore is skipped.
                IntPtr excelHwnd = IntPtr.Zero;
                try { excelHwnd = GetForegroundWindow(); } catch { }

                // Both paths go through PathResolver, and string.Equals compares them ordinally,
                // so case counts. A workbook that throws is skipped, and an enumeration failure
                // leaves targetWorkbook null.
                object targetWorkbook = null;
                if (!string.IsNullOrWhiteSpace(projectPath))
                {
                    try
                    {
                        string normalizedPath = PathResolver.NormalizePath(projectPath);
                        foreach (object wb in (IEnumerable)GetLateProperty(excelApp, Strings.Get(-281296735)))
                        {
                            try
                            {
                                string wbPath = (string)InvokePathResolver(Strings.Get(-281296751), InvokePathResolver(Strings.Get(-281296764), wb));
                                if (string.Equals(wbPath, normalizedPath))
                                {
                                    targetWorkbook = wb;
                                    break;
                                }
                            }
                            catch { }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // With a matched workbook the call target is formatted from a workbook property
                // and the function name; otherwise the bare name is passed on.
                string callScript;
                if (targetWorkbook != null)
                {
                    callScript = string.Format(Strings.Get(-281296757), GetLateProperty(targetWorkbook, Strings.Get(-281345224)), testFunctionName);
                }
                else
                {
                    callScript = testFunctionName;
                }

                context.State = targetWorkbook == null ? null : GetLateProperty(targetWorkbook, Strings.Get(-281296773));
                context.Generation = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;

                BusyFlags.PopupWatcherRunning = true;

                // Both originals default to true, so a property that cannot be read is written
                // back as true in the inner finally.
                try { originalFirstSetting = (bool)GetLateProperty(excelApp, Strings.Get(-281296789)); } catch { }
                try { originalSecondSetting = (bool)GetLateProperty(excelApp, Strings.Get(-281296825)); } catch { }
                try { SetLateProperty(excelApp, Strings.Get(-281296789), false); } catch { }
                try { SetLateProperty(excelApp, Strings.Get(-281296825), false); } catch { }

                try
                {
                    ScanWorker detector = new ScanWorker();
                    detector.owner = context;
                    // The worker's owner is this same context, so the outer catch drains this
                    // queue too; the poll thread and the loop below both enqueue, hence a
                    // ConcurrentQueue.
                    detector.owner.WorkItems = new ConcurrentQueue<ErrorPromptModel>();

                    // Keeps only the text after the last separator: with separator S, "aSbSc"
                    // becomes "c"; a name without S is used unchanged.
                    string shortFunctionName = testFunctionName;
                    if (testFunctionName.Contains(Strings.Get(-281341237)))
                    {
                        shortFunctionName = testFunctionName.Substring(testFunctionName.LastIndexOf(Strings.Get(-281341237)) + 1);
                    }

                    // isRunning is set before the thread starts so PollLoop sees it from its first
                    // pass; as a background thread it cannot keep the process alive.
                    detector.isRunning = true;
                    detector.LastTicks = 0L;
                    Thread detectionThread = new Thread(new ThreadStart(detector.PollLoop)) { IsBackground = true };
                    detectionThread.Start();

                    try
                    {
                        // A failure of this application call is ignored so the test itself still
                        // runs.
                        CallLateMethod(excelApp, Strings.Get(-281296848), Strings.Get(-281296858), shortFunctionName);
                    }
                    catch (Exception)
                    {
                    }

                    bool invokeSuccess = false;
                    string invokeResult = string.Empty;
                    try
                    {
                        try
                        {
                            // When IsVbeReady holds, a preparatory instance method gets the
                            // workbook state, followed by a 600 ms pause before the main call.
                            if (IsVbeReady())
                            {
                                CallOwnMethod(Strings.Get(-281296855), detector.owner.State);
                                Thread.Sleep(600);
                            }

                            // Any exception from the procedure reaches the catch unwrapped by
                            // InvokeLateBound, so its own message becomes the failure text.
                            CallOwnMethod(Strings.Get(-281296868), excelApp, callScript, functionArgs);
                            invokeSuccess = true;
                            invokeResult = Strings.Get(-281296893) + testFunctionName + Strings.Get(-281295882);
                        }
                        catch (Exception ex)
                        {
                            invokeSuccess = false;
                            invokeResult = Strings.Get(-281295897) + ex.Message;
                        }
                    }
                    finally
                    {
                        // 极速收口策略：一旦目标 VBA 执行结束（无论成功或超时），
                        // 最多再等 1.5 秒即强制结束探测器。绝不无限阻塞测试线程！
                        try
                        {
                            // With 150 ms sleeps, the 1500 ms window gives about ten reads of any
                            // pending prompt.
                            DateTime forceStopDeadline = DateTime.UtcNow.AddMilliseconds(1500d);
                            while (DateTime.UtcNow < forceStopDeadline)
                            {
                                ErrorPromptModel popup = BusyFlags.ReadAndAnswerPrompt(detector.owner.Generation, false);
                                if (popup != null)
                                {
                                    detector.owner.WorkItems.Enqueue(popup);
                                }
                                Thread.Sleep(150);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // Join waits at most 500 ms and its result is not checked.
                        detector.isRunning = false;
                        detectionThread.Join(500);

                        // The queue is drained into a list once, so the log lines, the count and
                        // the report all use the same set.
                        List<ErrorPromptModel> detectedPopups = new List<ErrorPromptModel>();
                        ErrorPromptModel queuedPopup;
                        while (detector.owner.WorkItems.TryDequeue(out queuedPopup))
                        {
                            detectedPopups.Add(queuedPopup);
                        }

                        foreach (ErrorPromptModel popup in detectedPopups)
                        {
                            try
                            {
                                // A prompt that cannot be formatted or sent is skipped without
                                // stopping the others.
                                string popupLogText = string.Format(Strings.Get(-281295920), popup.DetectedAt, popup.Title ?? string.Empty, popup.Message ?? string.Empty, popup.ClickedButton ?? string.Empty);
                                CallLateMethod(excelApp, Strings.Get(-281296848), Strings.Get(-281296017), popupLogText);
                            }
                            catch (Exception)
                            {
                            }
                        }

                        try
                        {
                            CallLateMethod(excelApp, Strings.Get(-281296848), Strings.Get(-281296034));
                        }
                        catch (Exception)
                        {
                        }

                        // The count is added to the result text only when at least one prompt was
                        // caught.
                        if (detectedPopups.Count > 0)
                        {
                            invokeResult += string.Format(Strings.Get(-281296061), detectedPopups.Count);
                        }

                        ExecuteCommand(caseId, invokeSuccess, invokeResult, detectedPopups);
                    }
                }
                finally
                {
                    // The flag is cleared and each saved setting restored in its own try, so one
                    // failure does not skip the rest; focus is moved only if another window now
                    // has it.
                    BusyFlags.PopupWatcherRunning = false;
                    try
                    {
                        SetLateProperty(excelApp, Strings.Get(-281296789), originalFirstSetting);
                    }
                    catch
                    {
                    }
                    try
                    {
                        SetLateProperty(excelApp, Strings.Get(-281296825), originalSecondSetting);
                    }
                    catch
                    {
                    }
                    try
                    {
                        if (excelHwnd != IntPtr.Zero && GetForegroundWindow() != excelHwnd)
                        {
                            SetForegroundWindow(excelHwnd);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // WorkItems is still null when the failure came before the worker was set up;
                // otherwise the prompts already queued are reported with the error and their
                // count.
                List<ErrorPromptModel> partial = new List<ErrorPromptModel>();
                if (context.WorkItems != null)
                {
                    ErrorPromptModel queuedPopup;
                    while (context.WorkItems.TryDequeue(out queuedPopup))
                    {
                        partial.Add(queuedPopup);
                    }
                }
                if (partial.Count > 0)
                {
                    ExecuteCommand(caseId, false, string.Format(Strings.Get(-281296084), ex.Message, partial.Count), partial);
                }
                else
                {
                    ExecuteCommand(caseId, false, Strings.Get(-281295897) + ex.Message, null);
                }
            }
            }
        }

        /// <summary>
        /// Reflection wraps exceptions from the invoked member; ExceptionDispatchInfo rethrows the
        /// inner one with its original stack trace, and the wrapper is rethrown only when it has no
        /// inner exception.
        /// </summary>
        private static object InvokeLateBound(Type type, object target, string name, BindingFlags flags, object[] args)
        {
            try
            {
                return type.InvokeMember(name, flags, null, target, args);
            }
            catch (TargetInvocationException ex)
            {
                if (ex.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
                throw;
            }
        }

        /// <summary>
        /// The member is resolved on the target's runtime type, so a null target throws
        /// NullReferenceException at GetType.
        /// </summary>
        private static object GetLateProperty(object target, string name)
        {
            return InvokeLateBound(target.GetType(), target, name, BindingFlags.GetProperty, null);
        }

        private static void SetLateProperty(object target, string name, object value)
        {
            InvokeLateBound(target.GetType(), target, name, BindingFlags.SetProperty, new object[] { value });
        }

        private static object CallLateMethod(object target, string name, params object[] args)
        {
            return InvokeLateBound(target.GetType(), target, name, BindingFlags.InvokeMethod, args);
        }

        /// <summary>
        /// Calls a static PathResolver method, public or not, with exactly one argument.
        /// </summary>
        private static object InvokePathResolver(string name, object argument)
        {
            return InvokeLateBound(typeof(PathResolver), null, name,
                BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                new object[] { argument });
        }

        private object CallOwnMethod(string name, params object[] args)
        {
            return InvokeLateBound(typeof(Connect), this, name,
                BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                args);
        }
    }
}

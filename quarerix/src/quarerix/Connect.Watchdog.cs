using System;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Extensibility;
using System.Collections.Concurrent; 
using Microsoft.Vbe.Interop;         
using quarerix.UserConfig;

namespace quarerix
{
    /// <summary>连接器，用于启动和维护 Add-in</summary>
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// Applies option to every process with the host name and returns how many the matcher
        /// handled. One failure is rethrown as is. Several are wrapped together with the handled
        /// and failed counts. Each Process is disposed whatever the outcome.
        /// </summary>
        private static int ApplyToHostProcesses(int option)
        {
            Process[] processes;
            try
            {
                processes = Process.GetProcessesByName(Strings.dkd(-281301697));
            }
            catch (Exception ex)
            {
                throw new ProcessOperationException(Strings.dkd(-281301913), Strings.dkd(-281301951), Strings.dkd(-281301954), ex, null, null);
            }
            List<Exception> failures = new List<Exception>();
            int handled = 0;
            foreach (Process process in processes)
            {
                ProcessHandle handle = new ProcessHandle();
                handle.Process = process;
                try
                {
                    string path = null;
                    // MainModule can throw for processes of another bitness or with access denied,
                    // so path stays null and the matcher still runs.
                    try
                    {
                        path = handle.Process.MainModule?.FileName;
                    }
                    catch
                    {
                    }
                    if (ProcessMatcher.HandleHelperProcess(handle.Process.Id, path, option, new Func<bool>(handle.HasExited), new Action(handle.Kill), new Func<int, bool>(handle.WaitForExit)))
                    {
                        handled++;
                    }
                }
                catch (Exception ex)
                {
                    failures.Add(ex);
                    LogWriter.WriteLog(string.Format(Strings.dkd(-281301991), ex));
                }
                finally
                {
                    try
                    {
                        handle.Process.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            if (failures.Count == 1)
            {
                throw failures[0];
            }
            if (failures.Count > 1)
            {
                throw new ProcessOperationException(
                    Strings.dkd(-281301023),
                    Strings.dkd(-281301951),
                    string.Format(Strings.dkd(-281301046), handled, failures.Count) + string.Join(Strings.dkd(-281301123), failures.Select(new Func<Exception, string>(CallbackHolder.Default.ExceptionText))),
                    new AggregateException(failures),
                    null,
                    null);
            }
            return handled;
        }

        /// <summary>
        /// Returns true once the helper answers a status query. It throws ProcessOperationException
        /// when the helper runs but does not answer, the exe is missing or is a directory, or the
        /// helper exits or fails to answer within the retry window.
        /// </summary>
        private static bool EnsureHostProcess()
        {
            LogWriter.WriteLog(Strings.dkd(-281301150));
            string status;
            Exception error;
            if (TryQueryStatus(1500, out status, out error))
            {
                LogWriter.WriteLog(Strings.dkd(-281301275));
                return true;
            }
            // A running but unresponsive helper is not started a second time. The last status text
            // goes into the error instead.
            if (IsHostProcessRunning())
            {
                LogWriter.WriteLog(Strings.dkd(-281301378));
                throw new ProcessOperationException(Strings.dkd(-281302569), Strings.dkd(-281302604), Strings.dkd(-281302621) + status, error, null, null);
            }
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            EnsureHelperFile(directory);
            string exePath = Path.Combine(directory ?? string.Empty, Strings.dkd(-281306390));
            try
            {
                if ((File.GetAttributes(exePath) & FileAttributes.Directory) != 0)
                {
                    throw new ProcessOperationException(Strings.dkd(-281302686), Strings.dkd(-281302715), Strings.dkd(-281302736), null, null, exePath);
                }
            }
            catch (ProcessOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The error code separates a missing path, access denied and any other failure, so
                // callers can tell them apart.
                bool missing = ex is FileNotFoundException || ex is DirectoryNotFoundException;
                string code = missing ? Strings.dkd(-281302833) : ProcessOperationException.IsAccessDenied(ex) ? Strings.dkd(-281302801) : Strings.dkd(-281302781);
                string message = missing ? Strings.dkd(-281302898) : Strings.dkd(-281302877);
                throw new ProcessOperationException(code, Strings.dkd(-281302715), message, ex, null, exePath);
            }

            Process process = null;
            int? processId = null;
            string stage = Strings.dkd(-281302959);
            try
            {
                int currentPid = Process.GetCurrentProcess().Id;
                ProcessStartInfo startInfo = new ProcessStartInfo(exePath) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                startInfo.WorkingDirectory = directory ?? Environment.CurrentDirectory;
                // The current process id is passed to the helper on its command line.
                startInfo.Arguments = string.Format(Strings.dkd(-281302962), currentPid);
                LogWriter.WriteLog(string.Format(Strings.dkd(-281302981), exePath, currentPid));
                Stopwatch watch = Stopwatch.StartNew();
                process = Process.Start(startInfo);
                if (process == null)
                {
                    LogWriter.WriteLog(Strings.dkd(-281302090));
                    throw new ProcessOperationException(Strings.dkd(-281302181), Strings.dkd(-281302959), Strings.dkd(-281302214), null, null, exePath);
                }
                processId = process.Id;
                stage = Strings.dkd(-281302297);
                // The helper is polled up to 10 times, each after a 200 ms sleep and with a 1000
                // ms query, then given one final 1500 ms query. That is about 2 s of sleeps plus
                // query time in the worst case.
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    Thread.Sleep(200);
                    if (TryQueryStatus(1000, out status, out error))
                    {
                        LogWriter.WriteLog(string.Format(Strings.dkd(-281302320), attempt + 1, watch.ElapsedMilliseconds));
                        return true;
                    }
                    process.Refresh();
                    // Even after the helper exits, one more query is made, because an
                    // already-running instance may be the one answering.
                    if (process.HasExited)
                    {
                        int exitCode = process.ExitCode;
                        LogWriter.WriteLog(string.Format(Strings.dkd(-281302417), exitCode));
                        if (TryQueryStatus(1500, out status, out error))
                        {
                            LogWriter.WriteLog(Strings.dkd(-281291286));
                            return true;
                        }
                        throw new ProcessOperationException(Strings.dkd(-281291437), stage, string.Format(Strings.dkd(-281291466), exitCode) + status, error, processId, exePath);
                    }
                }
                if (TryQueryStatus(1500, out status, out error))
                {
                    LogWriter.WriteLog(Strings.dkd(-281291523));
                    return true;
                }
                throw new ProcessOperationException(Strings.dkd(-281291632), stage, string.Format(Strings.dkd(-281291660), watch.ElapsedMilliseconds) + status, error, processId, exePath);
            }
            catch (ProcessOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog(string.Format(Strings.dkd(-281291701), stage, ex));
                // With a process id, the failure happened after start. Without one, the start
                // itself failed, possibly through access denied.
                string code = processId.HasValue ? Strings.dkd(-281290841) : ProcessOperationException.IsAccessDenied(ex) ? Strings.dkd(-281290791) : Strings.dkd(-281290782);
                string message = processId.HasValue ? Strings.dkd(-281290906) : Strings.dkd(-281290879);
                throw new ProcessOperationException(code, stage, message, ex, processId, exePath);
            }
            finally
            {
                // Disposing only releases the handle. The helper keeps running.
                process?.Dispose();
            }
        }

        private void StartWatchdog()
        {
            try
            {
                // Any earlier timer is disposed first, so only one watchdog timer is ever active.
                StopWatchdog();
                guardTimer = new System.Threading.Timer(RunGuardedOperation, null, sourceLength, sourceLength);
            }
            catch (Exception)
            {
            }
        }

        private void StopWatchdog()
        {
            try
            {
                guardTimer?.Dispose();
                guardTimer = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// A success records lastCompletedAt and clears the failure time. A failure keeps the first
        /// failure time, so the 2000 ms cooldown runs from when failures began rather than from the
        /// latest one.
        /// </summary>
        private bool CheckComHealth()
        {
            bool healthy = PlatformInfo.IsWpsHost() ? ApplicationState.IsWindowResponsive(hostWindowHandle) : ApplicationState.IsInstanceActive();
            if (healthy)
            {
                lastCompletedAt = DateTime.UtcNow;
                lastFailureUtc = null;
                return healthy;
            }
            if (!lastFailureUtc.HasValue)
            {
                lastFailureUtc = DateTime.UtcNow;
            }
            return healthy;
        }

        /// <summary>
        /// Cooldown covers 10 s after the last healthy check or 2 s after the first recorded
        /// failure.
        /// </summary>
        private bool IsInCooldown(DateTime now)
        {
            if (lastCompletedAt.HasValue && (now - lastCompletedAt.Value).TotalMilliseconds < 10000d)
            {
                return true;
            }
            if (lastFailureUtc.HasValue && (now - lastFailureUtc.Value).TotalMilliseconds < 2000d)
            {
                return true;
            }
            return false;
        }

        private void ReportThrottle(string reason, int delayMs)
        {
            accessGate.ExtendDeadline(delayMs);
        }

        private bool IsThrottled(DateTime now)
        {
            return accessGate.ShouldWait();
        }

        /// <summary>
        /// One watchdog tick. The early returns are ordered so the cheapest exits come first.
        /// Throttling at any point resets the counters rather than letting stale counts trigger a
        /// restart later.
        /// </summary>
        private void RunWatchdogCycle()
        {
            if (isShuttingDown || IsThrottled(DateTime.UtcNow))
            {
                return;
            }
            // A true result means the WPS attach path has handled or is still handling this tick,
            // so the rest of the cycle is skipped.
            if (TryAttachToHost())
            {
                return;
            }
            bool servicesStarted;
            if (!RunWithTimeout<bool>(StartServices2, out servicesStarted, Strings.dkd(-281290937)))
            {
                return;
            }
            if (!AppSettings.Instance.EnableHostProcessGuard)
            {
                return;
            }
            if (vbe == null || moduleManager == null)
            {
                return;
            }
            DateTime now = DateTime.UtcNow;
            bool comHealthy = CheckComHealth();
            bool inCooldown = IsInCooldown(now);
            // Checked again after the COM probe, because the probe can take a while and the gate
            // may have closed in the meantime.
            if (IsThrottled(now))
            {
                guardFailures = 0;
                callCount = 0;
                errorCount = 0;
                return;
            }
            if (!IsVbeResponsive())
            {
                guardFailures++;
                LogWriter.LogMessage(string.Format(Strings.dkd(-281290970), guardFailures, comHealthy));
                // Aggressive recovery is only ever enabled on WPS. With guardFailures already
                // incremented, ">= 1" holds on the first unresponsive tick, so a single failed
                // probe with unhealthy COM shuts down immediately.
                if (IsAggressiveRecoveryEnabled() && guardFailures >= 1 && !comHealthy)
                {
                    if (IsThrottled(now))
                    {
                        guardFailures = 0;
                        return;
                    }
                    LogWriter.LogMessage(Strings.dkd(-281291052));
                    Shutdown(false);
                    return;
                }
                // Without aggressive recovery, five consecutive unresponsive ticks are needed.
                // Healthy COM or a recent success or failure (the cooldown) forgives them and
                // resets the count.
                if (guardFailures >= 5)
                {
                    if (comHealthy || inCooldown)
                    {
                        guardFailures = 0;
                        return;
                    }
                    LogWriter.LogMessage(string.Format(Strings.dkd(-281291179), guardFailures));
                    RestartHostIfGuarded();
                    return;
                }
            }
            else
            {
                guardFailures = 0;
            }

            // hostMode < 0 clears the conversion clock. 0 means a conversion is in progress and is
            // timed from convertStartedAt. > 0 is stored as lastHealthScore.
            int hostMode;
            if (!RunWithTimeout<int>(ReadHostMode, out hostMode, Strings.dkd(-281292296)))
            {
                convertStartedAt = null;
                return;
            }
            if (hostMode < 0)
            {
                convertStartedAt = null;
            }
            if (hostMode >= 0)
            {
                if (hostMode > 0)
                {
                    convertStartedAt = null;
                    lastHealthScore = hostMode;
                }
                else
                {
                    // First tick of a conversion. On WPS with unhealthy COM the timer is pulled in
                    // to 500 ms, so the next check comes sooner than sourceLength.
                    if (!convertStartedAt.HasValue)
                    {
                        convertStartedAt = DateTime.UtcNow;
                        if (PlatformInfo.IsWpsHost() && !comHealthy)
                        {
                            LogWriter.LogMessage(Strings.dkd(-281292333));
                            try
                            {
                                guardTimer?.Change(500, sourceLength);
                            }
                            catch (ObjectDisposedException)
                            {
                            }
                        }
                    }
                    else
                    {
                        bool isWps = PlatformInfo.IsWpsHost();
                        bool throttled = IsThrottled(DateTime.UtcNow);
                        double waitedMs = (DateTime.UtcNow - convertStartedAt.Value).TotalMilliseconds;
                        double sinceFailureMs = lastFailureUtc.HasValue ? (DateTime.UtcNow - lastFailureUtc.Value).TotalMilliseconds : 0d;
                        if (WindowRules.IsLargeWindow(isWps, hostMode, comHealthy, throttled, waitedMs, sinceFailureMs))
                        {
                            LogWriter.LogMessage(Strings.dkd(-281292414));
                            Stopwatch watch = Stopwatch.StartNew();
                            Shutdown(true);
                            LogWriter.LogMessage(string.Format(Strings.dkd(-281292473), watch.ElapsedMilliseconds));
                            return;
                        }
                        // After 3000 ms of conversion, unhealthy COM outside cooldown forces
                        // Shutdown(true). Healthy COM instead holds the bridge for 24 h and
                        // switches to polling until the host module goes away.
                        if ((DateTime.UtcNow - convertStartedAt.Value).TotalMilliseconds >= 3000d)
                        {
                            if (!comHealthy && !inCooldown)
                            {
                                if (PlatformInfo.IsWpsHost())
                                {
                                    LogWriter.LogMessage(Strings.dkd(-281292520));
                                }
                                Shutdown(true);
                                return;
                            }
                            if (comHealthy)
                            {
                                convertStartedAt = null;
                                lastHealthScore = 0;
                                isPolling = true;
                                Bridge?.HoldForMilliseconds((int)TimeSpan.FromHours(24d).TotalMilliseconds);
                                Monitor?.Stop();
                            }
                            return;
                        }
                    }
                    lastHealthScore = 0;
                }
            }
            // Inside cooldown with unhealthy COM, the module checks are skipped and the counters
            // restart from zero.
            if (inCooldown && !comHealthy)
            {
                callCount = 0;
                errorCount = 0;
                return;
            }
            if (!guardArmed && !isPolling)
            {
                return;
            }
            // While polling, a module that stays present but not ready for five ticks restarts the
            // host. Once the module is gone, polling ends and the bridge, monitor and recovery
            // timer resume.
            if (isPolling)
            {
                // The fallback is true, so a timed-out check keeps polling rather than ending it
                // early.
                if (RunBoolWithTimeout(HasHostModule, true, Strings.dkd(-281292665)))
                {
                    if (RunBoolWithTimeout(IsHostModuleReady, false, Strings.dkd(-281292694)))
                    {
                        errorCount++;
                        if (errorCount >= 5)
                        {
                            RestartHostIfGuarded();
                        }
                        return;
                    }
                    errorCount = 0;
                    return;
                }
                isPolling = false;
                callCount = 0;
                errorCount = 0;
                Bridge?.ReleaseHold();
                Monitor?.Start();
                StartRecoveryTimer();
                return;
            }
            if (!RunBoolWithTimeout(IsHostModuleLoaded, false, Strings.dkd(-281292711)))
            {
                callCount = 0;
                return;
            }
            // The module must be seen on three consecutive ticks before polling starts. A miss in
            // between resets callCount to 0.
            callCount++;
            if (callCount < 3)
            {
                return;
            }
            callCount = 0;
            isPolling = true;
            Bridge?.HoldForMilliseconds((int)TimeSpan.FromHours(24d).TotalMilliseconds);
            Monitor?.Stop();
        }

        private static int GetProbeTimeoutMs()
        {
            if (!PlatformInfo.IsWpsHost())
            {
                return 2000;
            }
            try
            {
                // The configured WPS timeout is clamped to 1000–15000 ms. A setting of 500 yields
                // 1000, and a setting of 20000 yields 15000.
                return Math.Max(1000, Math.Min(15000, AppSettings.Instance.WpsComProbeTimeoutMs));
            }
            catch
            {
                return 4000;
            }
        }

        private static bool IsAggressiveRecoveryEnabled()
        {
            if (!PlatformInfo.IsWpsHost())
            {
                return false;
            }
            try
            {
                return AppSettings.Instance.WpsAggressiveComRecovery;
            }
            catch
            {
                return false;
            }
        }

        private static bool ShouldForceKillOnTimeout()
        {
            if (!PlatformInfo.IsWpsHost())
            {
                return false;
            }
            try
            {
                return AppSettings.Instance.WpsForceKillOnShutdownTimeout;
            }
            catch
            {
                return false;
            }
        }

        private static int GetSelfTerminateDelayMs()
        {
            try
            {
                // Clamped to 0–30000 ms. A negative setting becomes 0.
                return Math.Max(0, Math.Min(30000, AppSettings.Instance.WpsSelfTerminateDelayMs));
            }
            catch
            {
                return 4000;
            }
        }

        /// <summary>
        /// WPS-only attach path. Any disqualifying condition resets processTracker, so stability
        /// has to be observed afresh next time.
        /// </summary>
        private bool TryAttachToHost()
        {
            if (!AppSettings.Instance.EnableHostProcessGuard || !PlatformInfo.IsWpsHost() || PlatformInfo.GetAutomationFlag() != default || vbe == null || IsThrottled(DateTime.UtcNow))
            {
                processTracker.Reset();
                return false;
            }
            bool windowKnown = hostWindowHandle != IntPtr.Zero && ApplicationState.WindowExists(hostWindowHandle);
            if (hostWindowHandle != IntPtr.Zero && !windowKnown)
            {
                processTracker.Reset();
                return false;
            }
            HostComState state = new HostComState();
            state.Vbe = vbe;
            Tuple<IntPtr, int> windowInfo;
            // On timeout the result depends on whether the cached handle was still a known window.
            if (!RunWithTimeout<Tuple<IntPtr, int>>(state.GetWindowInfo, out windowInfo, Strings.dkd(-281292744)))
            {
                processTracker.Reset();
                return windowKnown;
            }
            hostWindowHandle = windowInfo.Item1;
            bool windowValid = ApplicationState.WindowExists(windowInfo.Item1);
            // Anything that changed during the timed call (shutdown, a different vbe, throttling,
            // the guard turned off) aborts this observation.
            bool aborted = isShuttingDown || vbe != state.Vbe || IsThrottled(DateTime.UtcNow) || !AppSettings.Instance.EnableHostProcessGuard;
            // A millisecond timestamp from the high-resolution counter. For example, 30,000,000
            // ticks at 10 MHz gives 3000 ms.
            double nowMs = Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency;
            bool stable = processTracker.Observe(windowInfo.Item1, windowInfo.Item2, windowValid, aborted, nowMs);
            // A non-zero second item, an invalid window or an abort ends the check here, reporting
            // only whether the window is valid.
            if (windowInfo.Item2 != 0 || !windowValid || aborted)
            {
                return windowValid;
            }
            // Not yet stable: the next tick is pulled in to 500 ms, and true is returned so this
            // cycle does nothing more.
            if (!stable)
            {
                try
                {
                    guardTimer?.Change(500, sourceLength);
                }
                catch (ObjectDisposedException)
                {
                }
                return true;
            }
            processTracker.Reset();
            if (IsThrottled(DateTime.UtcNow) || !ApplicationState.IsInstanceActive(windowInfo.Item1, windowInfo.Item2))
            {
                return false;
            }
            LogWriter.LogMessage(Strings.dkd(-281292775));
            return true;
        }

        /// <summary>
        /// Runs the call on a background thread and waits at most GetProbeTimeoutMs (2000 ms, or
        /// 1000–15000 ms on WPS). Only one call may be in flight: if invocationBusy is already 1,
        /// this returns false at once without running anything.
        /// </summary>
        private bool RunWithTimeout<T>(Func<T> action, out T result, string label)
        {
            FunctionRunner<T> runner = new FunctionRunner<T>();
            runner.Producer = action;
            runner.Label = label;
            runner.Host = this;
            result = default(T);
            // The flag is cleared here only when the thread fails to start. On the normal path it
            // must be cleared by the runner, so a call that never returns keeps every later
            // RunWithTimeout failing fast.
            if (Interlocked.CompareExchange(ref invocationBusy, 1, 0) != 0)
            {
                return false;
            }
            runner.Result = default(T);
            runner.Succeeded = false;
            Thread worker = new Thread(runner.Run) { IsBackground = true };
            try
            {
                worker.Start();
            }
            catch
            {
                Interlocked.Exchange(ref invocationBusy, 0);
                throw;
            }
            // On timeout the worker is left running, since it is a background thread and cannot be
            // stopped. The caller gets false and result stays default(T).
            if (!worker.Join(GetProbeTimeoutMs()))
            {
                LogWriter.LogMessage(runner.Label + Strings.dkd(-281291904));
                return false;
            }
            // A throttle raised while the call ran makes its result count as a failure, so callers
            // never act on it.
            if (IsThrottled(DateTime.UtcNow))
            {
                return false;
            }
            result = runner.Result;
            return runner.Succeeded;
        }

        private bool RunBoolWithTimeout(Func<bool> action, bool fallback, string label)
        {
            bool result;
            if (!RunWithTimeout<bool>(action, out result, label))
            {
                return fallback;
            }
            return result;
        }

        private bool IsVbeResponsive()
        {
            if (vbe == null)
            {
                return false;
            }
            bool responsive;
            // A probe that times out or is skipped counts as responsive. Only a completed probe
            // that returns false raises guardFailures.
            return !RunWithTimeout<bool>(TryCaptureHostHandle, out responsive, Strings.dkd(-281291947)) || responsive;
        }

        private void ShutdownGuarded()
        {
            using (accessGate.SuspendForThread())
            {
                ShutdownCore();
            }
        }

        /// <summary>
        /// Teardown proceeds only when not throttled and CanSkipShutdown returns false.
        /// isShuttingDown is set just after TearDown, before timers and resources are released, so
        /// later watchdog ticks return early. Every step swallows its own errors, so one failure
        /// cannot stop the rest.
        /// </summary>
        private void ShutdownCore()
        {
            LogWriter.LogMessage(Strings.dkd(-281291957));
            try
            {
                if (IsThrottled(DateTime.UtcNow))
                {
                    return;
                }
                if (CanSkipShutdown() || IsThrottled(DateTime.UtcNow))
                {
                    return;
                }
                TearDown();
                isShuttingDown = true;
                cancelSource?.Cancel();
                StopRecoveryTimer();
                heartbeatTimer = null;
                StopWatchdog();
                guardTimer = null;
                guardArmed = false;
                isPolling = false;
                Monitor?.Stop();
                Monitor?.Release();
                Monitor = null;
                if (Bridge != null)
                {
                    DetachBridge(Bridge);
                    try
                    {
                        Bridge.ReleaseAll();
                    }
                    catch
                    {
                    }
                    Bridge = null;
                    ActionGate.SetHook(null);
                }
                try
                {
                    Host?.Dispose();
                }
                catch
                {
                }
                Host = null;
                try
                {
                    HostConnection?.Stop();
                }
                catch
                {
                }
                HostConnection = null;
                try
                {
                    CleanupService.DropHeldLayout();
                }
                catch
                {
                }
                if (guard != null)
                {
                    try
                    {
                        guard.Dispose();
                    }
                    catch
                    {
                    }
                    guard = null;
                }
                try
                {
                    SaveWindowState(ActiveProjectKey, true);
                }
                catch
                {
                }
                SavedResult = null;
                HostProjectPath = null;
                projectPath = null;
                moduleManager = null;
                try
                {
                    DynamicCallSiteCache.DisableCache();
                }
                catch
                {
                }
                vbe = null;
                addIn = null;
                StaleInstanceGuard.UnregisterCurrent();
                QueueWorker();
                ReportUnloadOnce();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shutdown is skipped for an attached WPS host window, healthy COM, cooldown, pending
        /// modules or a changed active project. Any exception ends in false, which means shutdown
        /// proceeds.
        /// </summary>
        private bool CanSkipShutdown()
        {
            try
            {
                if (AppSettings.Instance.EnableHostProcessGuard && guardTimer != null && vbe != null && PlatformInfo.IsWpsHost() && PlatformInfo.GetAutomationFlag() == default && ApplicationState.IsWindowShown(hostWindowHandle))
                {
                    LogWriter.LogMessage(Strings.dkd(-281292014));
                    return true;
                }
                DateTime now = DateTime.UtcNow;
                bool comHealthy = CheckComHealth();
                bool inCooldown = IsInCooldown(now);
                int pendingModules = -1;
                try
                {
                    if (vbe != null)
                    {
                        if (moduleManager == null)
                        {
                            moduleManager = new VbaModuleManager(vbe);
                        }
                        pendingModules = ModuleScanner.CountModulesWithCode(vbe, moduleManager);
                    }
                }
                catch
                {
                }
                string activeProjectPath = null;
                try
                {
                    object project = vbe?.ActiveVBProject;
                    if (project != null && moduleManager != null)
                    {
                        try
                        {
                            activeProjectPath = (string)typeof(VbaModuleManager).InvokeMember(
                                Strings.dkd(-281292105),
                                BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                                null,
                                moduleManager,
                                new object[] { project });
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
                // Project paths are compared case-insensitively, and the project counts as changed
                // only when both paths are known.
                bool projectChanged = !string.IsNullOrEmpty(activeProjectPath) && !string.IsNullOrEmpty(projectPath) && !string.Equals(activeProjectPath, projectPath, StringComparison.OrdinalIgnoreCase);
                if (comHealthy || inCooldown || pendingModules > 0 || projectChanged)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private void RestartHostIfGuarded()
        {
            if (!AppSettings.Instance.EnableHostProcessGuard || IsThrottled(DateTime.UtcNow))
            {
                return;
            }
            LogWriter.LogMessage(Strings.dkd(-281292102));
            Shutdown(false);
        }

        private void ReleaseComLocks()
        {
            try
            {
                if (!BusyFlags.PromptOpen)
                {
                    return;
                }
                if (!IsVbeReady())
                {
                    return;
                }
                BusyFlags.ReadAndAnswerPrompt(0u, false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// While the bridge reports itself suspended, pending messages are dropped. Otherwise they
        /// are dispatched until the editor is ready, and then the current message is requeued and
        /// the loop stops.
        /// </summary>
        private void ReattachSessions()
        {
            if (GetPendingCount() == 0)
            {
                return;
            }
            if (IsVbeReady())
            {
                return;
            }
            bool suspended = false;
            try
            {
                if (Bridge != null)
                {
                    suspended = Bridge.IsSuspendedOrHolding();
                }
            }
            catch (Exception)
            {
            }
            if (suspended)
            {
                GetPendingCount();
                ClearPending();
                return;
            }
            foreach (SyncMessage message in DrainPending())
            {
                try
                {
                    if (IsVbeReady())
                    {
                        Enqueue(message);
                        return;
                    }
                    DispatchMessage(message.ProjectId, message);
                }
                catch (Exception)
                {
                }
            }
        }

        private void StartRecoveryTimer()
        {
            try
            {
                heartbeatTimer = new System.Threading.Timer(MonitorHostState, null, probeIntervalMs, probeIntervalMs);
            }
            catch (Exception ex)
            {
                VolumeInfo.ndn(Strings.dkd(-281292207) + ex.ToString());
            }
        }

        private static void QueueBackgroundTask()
        {
            if (isShuttingDown)
            {
                return;
            }
            // taskScheduled is never reset here, so the startup task is queued at most once.
            if (Interlocked.CompareExchange(ref taskScheduled, 1, 0) != 0)
            {
                return;
            }
            Task.Run(new Func<Task>(CallbackHolder.Default.RunStartupAsync));
        }

        private void StopRecoveryTimer()
        {
            try
            {
                heartbeatTimer?.Dispose();
                heartbeatTimer = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Double-checked creation under comLock, so the workspace is built only once even under
        /// concurrent callers.
        /// </summary>
        private bool EnsureChannel(bool showErrors)
        {
            if (reporter != null)
            {
                return true;
            }
            lock (comLock)
            {
                if (reporter != null)
                {
                    return true;
                }
                Stopwatch watch = LogWriter.StartTimer(Strings.dkd(-281292270));
                try
                {
                    reporter = new Workspace(null, null, Strings.dkd(-281289231), null, Strings.dkd(-281289240), 7);
                    reporter.AddHandler(new Action(RestartServicesIfAlive));
                    LogWriter.LogElapsed(Strings.dkd(-281292270), watch, Strings.dkd(-281312756));
                    return true;
                }
                catch (Exception ex)
                {
                    LogWriter.LogStopped(Strings.dkd(-281292270), watch, ex.Message);
                    if (showErrors)
                    {
                        MessageBox.Show(Strings.dkd(-281289253) + ex.Message, Strings.dkd(-281298027), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    return false;
                }
            }
        }

        private bool IsChannelAlive()
        {
            if (!EnsureChannel(false))
            {
                return false;
            }
            try
            {
                // An expired channel also counts as alive.
                return reporter.IsActive() || reporter.IsExpired();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool TryEnsureChannelAlive(bool showErrors)
        {
            if (!EnsureChannel(showErrors))
            {
                return false;
            }
            return IsChannelAlive();
        }

        private void DisableServices()
        {
            isPolling = false;
            StopServices();
            if (EnsureChannel(false))
            {
                reporter?.GetHardwareId();
            }
        }

        private void RestartServicesIfAlive()
        {
            if (IsChannelAlive())
            {
                isPolling = false;
                StartServices();
            }
        }
    }
}

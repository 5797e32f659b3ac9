/*
 * Connects the add-in to an external service over a named pipe and manages the add-in's lifetime.
 * InitializeModules first sends a status request over the pipe. If the service answers as ready,
 * it creates the BridgeClient Host, registers callbacks on Bridge and Host, starts the
 * WindowWatcher Monitor, and then starts the recovery and watchdog timers. OnDisconnection stops,
 * disposes and nulls that same shared state (Host, Bridge, Monitor, HostConnection, timers) in a
 * fixed order. The session and forwarding helpers choose between Host and HostConnection according
 * to ShouldUseExternalHost. The pipe exchange uses a 4-byte length prefix followed by a UTF-8 JSON
 * body, in both directions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Extensibility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// Checks the dynamic target in stages: null, readable FullName, a rejected FullName value,
        /// and a non-empty Parameters. The first failing stage sets error (prefixed with
        /// methodName) and returns false. On success, result comes from ResolveModuleName and can
        /// still be null even though the method returns true.
        /// </summary>
        private bool TryExecuteCommand(dynamic target, string methodName, out string result, out string error)
        {
            result = null;
            error = null;

            if (target == null)
            {
                error = methodName + " failed: pythonBridge is null";
                return false;
            }

            string host = null;
            try
            {
                // Reading a member through dynamic can throw at run time when the target has no
                // such member, so the read is wrapped and turned into an error.
                host = Convert.ToString(target.FullName);
            }
            catch (Exception ex)
            {
                error = methodName + " failed: unable to read target.GetType().FullName (" + ex.Message;
                return false;
            }

            // Ordinal, case-insensitive comparison, so a FullName that differs only in letter case
            // is rejected too.
            if (string.Equals(host, "Microsoft.CSharp.RuntimeBinder.RuntimeBinderExceptionState.SymbolID", StringComparison.OrdinalIgnoreCase))
            {
                error = methodName + " failed: CSharpHost is a runtime binder diagnostic state";
                return false;
            }

            int paramCount = 0;
            try
            {
                // A null Parameters becomes 0 through the null-conditional and the ?? operator, so
                // it fails the check below instead of throwing.
                paramCount = target.Parameters?.Length ?? 0;
            }
            catch (Exception ex)
            {
                error = methodName + " failed: GetMethod null on [" + host + "] (" + ex.Message;
                return false;
            }

            if (paramCount <= 0)
            {
                error = methodName + " failed: GetMethod null on [" + host + Strings.Get(-281303294);
                return false;
            }

            result = ResolveModuleName(target);
            LogWriter.WriteLog(string.Format("[BRIDGE_HOST] {0} via {1}, params={2}, result={3}", methodName, host, paramCount, result ?? "<null>"));
            return true;
        }

        /// <summary>
        /// Tries moduleManager first and PathResolver second. The first non-blank name wins and is
        /// trimmed, so "  Module1 " becomes "Module1". Exceptions from either source are swallowed.
        /// The method returns null when both sources fail or give only blanks.
        /// </summary>
        private string ResolveModuleName(dynamic hostInstance) {
            if (hostInstance == null) return null;
            try {
                string result = moduleManager?.GetActiveVbComponentName(hostInstance);
                if (!string.IsNullOrWhiteSpace(result)) return result.Trim();
            } catch { }
            try {
                string result = PathResolver.GetModuleName(hostInstance);
                if (!string.IsNullOrWhiteSpace(result)) return result.Trim();
            } catch { }
            return null;
        }
        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            // TearDown runs outside the try block, so an exception from it leaves OnDisconnection
            // without running any of the cleanup below.
            TearDown();
            // One catch covers the whole sequence, so an exception in any step that is not wrapped
            // on its own skips every later step, including clearing the fields.
            try
            {
                PlatformInfo.Dispose();

                // The shutdown flag and the cancellation request are set before the timers are
                // stopped and the objects are released.
                isShuttingDown = true;
                cancelSource?.Cancel();

                StopRecoveryTimer();
                heartbeatTimer = null;

                StopWatchdog();
                guardTimer = null;
                isPolling = false;

                try { SaveWindowState(ActiveProjectKey, true); } catch { }

                if (guard != null)
                {
                    try { guard.Dispose(); } catch { }
                    guard = null;
                }

                // Bridge is detached and released here, while it is still referenced; it is set to
                // null only further down.
                DetachBridge(Bridge);
                Monitor?.Stop();
                Monitor?.Release();
                Bridge?.ReleaseAll();

                try { Host?.Dispose(); } catch { }
                Host = null;

                try { HostConnection?.Stop(); } catch { }

                if (reporter != null)
                {
                    // Passes a new delegate for the same RestartServicesIfAlive method that the
                    // handler was registered with.
                    try { reporter.RemoveHandler(new System.Action(RestartServicesIfAlive)); } catch { }
                    reporter = null;
                }

                // The argument is true for every disconnect mode except host shutdown.
                CleanupTrayButtons(removeMode != ext_DisconnectMode.ext_dm_HostShutdown);
                toggleButton = null;
                MainPinButton = null;

                try { DynamicCallSiteCache.DisableCache(); } catch { }

                Bridge = null;
                moduleManager = null;
                HostConnection = null;
                Monitor = null;
                SavedResult = null;
                HostProjectPath = null;
                projectPath = null;
                SetInstance(null);
                vbe = null;
                addIn = null;

                StaleInstanceGuard.UnregisterCurrent();
                QueueWorker();

                LogWriter.LogMessage("====== OnDisconnection Completed ======");

                // The unload report is sent only when Word itself is shutting down, not when the
                // add-in alone is unloaded.
                if (removeMode == ext_DisconnectMode.ext_dm_HostShutdown)
                {
                    ReportUnloadOnce();
                }
            }
            catch (Exception)
            {
            }
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        /// <summary>
        /// Only asks the bridge to hold for 5000 ms; the full cleanup is left to OnDisconnection,
        /// and errors here are ignored.
        /// </summary>
        public void OnBeginShutdown(ref Array custom)
        {
            LogWriter.LogMessage("===== OnBeginShutdown invoked: minimal cleanup only =====");
            try
            {
                Bridge?.HoldForMilliseconds(5000);
            }
            catch { }
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        /// <summary>
        /// Deletes the *.bak files in the ApplicationData log folder. Each delete is wrapped on its
        /// own, so one locked file does not stop the others from being removed.
        /// </summary>
        private static void CleanupTempFiles()
        {
            try
            {
                string logDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "selrizoLOG");
                if (!Directory.Exists(logDir)) return;

                string[] bakFiles = Directory.GetFiles(logDir, "*.bak");
                foreach (string f in bakFiles)
                {
                    try { File.Delete(f); } catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Each failure path sets isInitialized to false and throws a ProcessOperationException.
        /// The timers are started only after setup succeeds, and a failure in the final report is
        /// ignored.
        /// </summary>
        private void InitializeModules()
        {
            LogWriter.WriteLog("[INIT] InitializeModules: enter");
            bool serverOk;
            Stopwatch _sw = LogWriter.StartTimer("启动流程");
            // Waits up to 1500 ms for the pipe status reply. The response text and any exception
            // are passed into the exception thrown below, so the user-facing error keeps the
            // details.
            serverOk = TryQueryStatus(1500, out string _startErr, out Exception _startEx);
            LogWriter.LogElapsed("启动流程", _sw, serverOk ? "命名管道已就绪" : "命名管道未就绪");
            if (!serverOk)
            {
                isInitialized = false;
                throw new ProcessOperationException(
                    "Python 主服务未连接", "请将Word先关闭，然后重新启动Word，如果无法解决问题，可删除%AppData%\\selrizoLOG，如果不能删除，说明插件并未关闭，请用任务管理器查看是否有该程序。",
                    _startErr, _startEx, null, null);
            }

            isInitialized = true;
            LogWriter.WriteLog(string.Format("[DIAG] ServerExists={0} ServerError={1}", isInitialized, serverOk));

            try
            {
                int processId = Process.GetCurrentProcess().Id;
                string processName = Process.GetCurrentProcess().ProcessName.ToLowerInvariant();

                Stopwatch _t2 = LogWriter.StartTimer("创建 PythonServiceBridge");
                long bridgeHostHandle = hostWindowHandle.ToInt64();
                Host = new BridgeClient(vbe, processId, processName, Strings.Get(-281305017), bridgeHostHandle, projectPath);
                LogWriter.LogElapsed("创建 PythonServiceBridge", _t2, null);

                Stopwatch _t3 = LogWriter.StartTimer(Strings.Get(-281305040));
                Host.Start();
                LogWriter.LogElapsed(Strings.Get(-281305040), _t3, null);

                // The callbacks are registered only when Bridge already exists; Host is created
                // and started either way.
                if (Bridge != null)
                {
                    Bridge.SetChangeHandler(new System.Action<SyncMessage>(ForwardMessage));
                    Bridge.SetCanStartCheck(new System.Func<bool>(HostIsActive));
                    Bridge.SetIsActiveCheck(new System.Func<bool>(HostIsReady));
                    Bridge.SetShouldContinue(new System.Func<bool>(IsChannelAlive));
                    Bridge.SetOnStopped(new System.Action(DisableServices));
                    Bridge.SetStartedHandler(new System.Action(RefreshHost));
                    Bridge.SetStoppedHandler(new System.Action(ResetHost));
                }
                // JSON messages arriving from Host are routed to HandleJsonMessage.
                Host.AddMessageHandler(new System.Action<JObject>(HandleJsonMessage));

                Stopwatch _t4 = LogWriter.StartTimer(Strings.Get(-281305045));
                // The watcher gets three callbacks: module opened, cursor position with its six
                // values, and flushing a pending request.
                Monitor = new WindowWatcher(vbe, new System.Action(NotifyModuleOpened), new System.Action<string, string, int?, int?, int?, string>(SyncCursorPosition), new System.Action(FlushPendingRequest));
                Monitor.Start();
                LogWriter.LogElapsed(Strings.Get(-281305045), _t4, null);

                QueueBackgroundTask();
                LogWriter.WriteLog(Strings.Get(-281304077));
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog(Strings.Get(-281304130) + ex.Message);
                isInitialized = false;
                // Host is disposed and set to null, so later checks such as IsServiceReady and
                // HasActiveSession report not ready.
                Host?.Dispose();
                Host = null;
                throw new ProcessOperationException(Strings.Get(-281304239), Strings.Get(-281304284), Strings.Get(-281304301), ex, null, null);
            }

            Stopwatch _t5 = LogWriter.StartTimer(Strings.Get(-281304334));
            // Reached only when no exception was rethrown above, so the timers never run after a
            // failed setup.
            StartRecoveryTimer();
            StartWatchdog();
            LogWriter.LogElapsed(Strings.Get(-281304334), _t5, null);

            try
            {
                string message = Strings.Get(-281304379);
                LogWriter.WriteLog(message);
                VolumeInfo.Report(message);
            }
            catch { }
        }

        /// <summary>
        /// Both the host process must be running and Host must report that it is ready to send.
        /// </summary>
        private bool IsServiceReady()
        {
            if (!IsHostProcessRunning()) return false;
            return Host != null && Host.IsReadyToSend();
        }

        /// <summary>
        /// In external-host mode, requires a connected Host, a non-empty project key from Bridge,
        /// and that Host allows that key. Otherwise it is enough that HostConnection has any
        /// connections.
        /// </summary>
        private bool TrySubmitSelection()
        {
            if (ShouldUseExternalHost())
            {
                if (Host == null || !Host.IsConnected()) return false;
                string projectKey = Bridge?.GetProjectKey();
                if (string.IsNullOrEmpty(projectKey)) return false;
                return Host.IsIdAllowed(projectKey);
            }
            return HostConnection != null && HostConnection.HasConnections();
        }

        private bool HasActiveSession()
        {
            if (ShouldUseExternalHost())
            {
                return Host != null && Host.IsConnected();
            }
            return HostConnection != null && HostConnection.HasConnections();
        }

        /// <summary>
        /// In external-host mode, a message is dropped silently when Host is not connected or
        /// sending throws. It never falls back to HostConnection.
        /// </summary>
        private void ForwardMessage(SyncMessage message)
        {
            if (message == null) return;
            if (ShouldUseExternalHost())
            {
                if (Host != null && Host.IsConnected())
                {
                    try
                    {
                        Host.SendOrQueue(message.ToJson());
                    }
                    catch (Exception) { }
                }
                return;
            }
            HostConnection?.SendMessage(message);
        }

        /// <summary>
        /// Returns true at once when not initialized or when Host is null. Otherwise it polls every
        /// 100 ms and checks once more after the deadline; with timeoutMs = 1000 that is about 10
        /// polls plus the final check.
        /// </summary>
        private bool WaitForHostReady(int timeoutMs)
        {
            if (!isInitialized || Host == null) return true;
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (Host.IsReadyToSend()) return true;
                System.Threading.Thread.Sleep(100);
            }
            return Host.IsReadyToSend();
        }

        /// <summary>
        /// Copies a source file to a target file in the same folder only when the target is
        /// missing. The result is whether the target exists at the end. Trailing slashes are
        /// trimmed before the paths are combined.
        /// </summary>
        private static bool EnsureHelperFile(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return false;
            try
            {
                string baseDir = folder.TrimEnd('\\', '/');
                string targetFile = System.IO.Path.Combine(baseDir, Strings.Get(-281306390));
                if (File.Exists(targetFile)) return true;
                string sourceFile = System.IO.Path.Combine(baseDir, Strings.Get(-281304532));
                if (!File.Exists(sourceFile)) return false;
                File.Copy(sourceFile, targetFile, true);
                LogWriter.WriteLog(Strings.Get(-281304575) + targetFile);
                return File.Exists(targetFile);
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog(Strings.Get(-281301616) + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Disposes each Process object it got. Any error while listing processes is reported as
        /// not running.
        /// </summary>
        private static bool IsHostProcessRunning()
        {
            try
            {
                Process[] processes = Process.GetProcessesByName(Strings.Get(-281301697));
                bool running = processes.Length != 0;
                foreach (Process process in processes)
                {
                    try { process.Dispose(); } catch { }
                }
                return running;
            }
            catch
            {
                return false;
            }
        }

        private static bool ProbeStatus(int timeoutMs)
        {
            return TryQueryStatus(timeoutMs, out _, out _);
        }

        /// <summary>
        /// response is always assigned. A null reply or a false gate flag gives false. Otherwise
        /// the result is first &amp;&amp; (second || third), and a missing field counts as false:
        /// with gate, first and third true and second false, the result is true.
        /// </summary>
        private static bool TryQueryStatus(int timeoutMs, out string response, out Exception error)
        {
            error = null;
            try
            {
                JObject reply = SendPipeRequest(timeoutMs);
                response = reply == null ? Strings.Get(-281301720) : reply.ToString(Formatting.None);
                if (reply == null || !reply.Value<bool?>(Strings.Get(-281301769)).GetValueOrDefault())
                {
                    return false;
                }
                bool first = reply.Value<bool?>(Strings.Get(-281301764)).GetValueOrDefault();
                bool second = reply.Value<bool?>(Strings.Get(-281301780)).GetValueOrDefault();
                bool third = reply.Value<bool?>(Strings.Get(-281301794)).GetValueOrDefault();
                return first && (second || third);
            }
            catch (Exception ex)
            {
                response = Strings.Get(-281301823) + ex.Message;
                error = ex;
                return false;
            }
        }

        /// <summary>
        /// Sends one request holding a command and a fresh GUID as the request id. It returns null
        /// on a short read or a bad length. Connect throws on timeout, and TryQueryStatus catches
        /// that.
        /// </summary>
        private static JObject SendPipeRequest(int timeoutMs)
        {
            JObject request = new JObject
            {
                [Strings.Get(-281301830)] = Strings.Get(-281301855),
                [Strings.Get(-281301870)] = Guid.NewGuid().ToString(Strings.Get(-281344380))
            };
            byte[] payload = Encoding.UTF8.GetBytes(request.ToString(Formatting.None));
            // BitConverter uses the machine's byte order. On little-endian Windows a 37-byte
            // payload gets the prefix bytes 25 00 00 00.
            byte[] lengthPrefix = BitConverter.GetBytes(payload.Length);
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(Strings.Get(-281341237), Strings.Get(-281301886), PipeDirection.InOut, PipeOptions.None))
            {
                pipe.Connect(timeoutMs);
                // Setting a timeout can throw, so each one is set on its own; if it fails, the
                // request goes on without that timeout.
                try { pipe.ReadTimeout = timeoutMs; } catch { }
                try { pipe.WriteTimeout = timeoutMs; } catch { }
                pipe.Write(lengthPrefix, 0, 4);
                pipe.Write(payload, 0, payload.Length);
                pipe.Flush();

                byte[] header = new byte[4];
                if (ReadExactly(pipe, header, 4) < 4) return null;
                int length = BitConverter.ToInt32(header, 0);
                // Rejects zero, a negative value from a corrupt header, and anything over 1 MiB
                // before allocating the buffer.
                if (length <= 0 || length > 1048576) return null;
                byte[] body = new byte[length];
                if (ReadExactly(pipe, body, length) < length) return null;
                return JObject.Parse(Encoding.UTF8.GetString(body));
            }
        }

        /// <summary>
        /// Read may return fewer bytes than asked for, so this loops. It returns the count reached
        /// before end of stream, and callers compare that count with the requested one.
        /// </summary>
        private static int ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read <= 0) return total;
                total += read;
            }
            return total;
        }
    }
}

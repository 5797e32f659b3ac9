/*
 * Force-restarts a local service process for the caller's own account and session, and reports
 * every outcome as a JSON object instead of throwing. Run works through a fixed sequence of
 * stages: validate the executable, take a lifecycle lock, identify exactly one old process, kill
 * it, optionally clean up hidden spreadsheet hosts, recheck, start, then poll health until a new
 * instance is confirmed. Before each step it sets "stage" on the shared result, so the catch block
 * can name the step that failed. SamePath, AccessDenied and ErrorDetails are helpers used for
 * matching processes and classifying errors.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using Newtonsoft.Json.Linq;

namespace talrario
{
    internal static class ForceServiceRestart
    {
        /// <summary>
        /// Both paths are expanded with GetFullPath, so relative forms resolve against the current
        /// directory, and are then compared case-insensitively. If either side is null or blank the
        /// result is false, even when both are blank.
        /// </summary>
        internal static bool SamePath(string left, string right)
        {
            return !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        internal static bool AccessDenied(Exception ex)
        {
            // Walks from ex down through each InnerException and returns true at the first link
            // that looks like a permission failure. A null input returns false.
            for (; ex != null; ex = ex.InnerException) { if (ex is UnauthorizedAccessException || ex is SecurityException || ex.HResult == unchecked((int)0x80070005) || (ex is Win32Exception && (((Win32Exception)ex).NativeErrorCode == 5 || ((Win32Exception)ex).NativeErrorCode == 1260))) return true; }
            return false;
        }
        internal static JObject ErrorDetails(Exception ex)
        {
            if (ex == null) return null;
            // The HRESULT is shown as eight uppercase hex digits, so -2147024891 becomes
            // "0x80070005".
            var r = new JObject { ["type"] = ex.GetType().Name, ["message"] = ex.Message, ["hresult"] = "0x" + ex.HResult.ToString("X8") };
            if (ex is Win32Exception) r["nativeErrorCode"] = ((Win32Exception)ex).NativeErrorCode;
            // Recursion nests the inner chain, so each level of InnerException adds one level of
            // "innerError".
            if (ex.InnerException != null) r["innerError"] = ErrorDetails(ex.InnerException);
            return r;
        }
        private static bool Matches(ServiceProcessIdentity process, IForceServiceRuntime runtime, string path)
        {
            // A process matches only with a positive PID and start time, the same owner SID (exact
            // ordinal match), the same session, and the same executable path as the validated
            // install.
            return process != null && process.Pid > 0 && process.StartTimeUtcTicks > 0 && string.Equals(process.OwnerSid, runtime.OwnerSid, StringComparison.Ordinal) && process.SessionId == runtime.SessionId && SamePath(process.ExecutablePath, path);
        }
        internal static JObject Run(IForceServiceRuntime runtime, int port, int timeoutMs, string serverExe, bool cleanupHiddenHosts = false)
        {
            // Every field starts at its failure or not-yet value, so a result returned from any
            // stage never claims progress that did not happen.
            var r = new JObject { ["success"]=false, ["command"]="service restart", ["forced"]=true, ["stage"]="preflight", ["started"]=false, ["startAttempted"]=false, ["oldProcessStopped"]=false, ["pluginRequired"]=false, ["cleanupHiddenHostsRequested"]=cleanupHiddenHosts, ["warning"]= cleanupHiddenHosts ? "会中断服务任务并强制清理当前账户/会话的不可见 ET/Excel，不保存文档，未保存修改可能丢失；不自动重放业务请求。" : "强制重启会中断服务中的任务；不会保存、关闭或重启 Excel/WPS，也不会自动重放宏或写入请求。", ["sandboxConfirmed"]=false };
            try {
                string path = runtime.ResolveAndValidateExecutable(serverExe);
                r["serverExe"]=path; r["ownerSid"]=runtime.OwnerSid; r["sessionId"]=runtime.SessionId;
                r["stage"]="lock";
                // Lock wait is capped at 10 s; with timeoutMs 30000 the lock gets 10000.
                using (runtime.AcquireLifecycleLock(Math.Min(timeoutMs, 10000)))
                {
                    r["stage"]="identify";
                    Exception priorHealthError; JObject health = runtime.QueryHealth(Math.Min(timeoutMs, 1500), out priorHealthError); r["previousHealth"]=health; r["previousHealthError"]=ErrorDetails(priorHealthError);
                    // A missing mcpPort passes; only a reported port that differs aborts, before
                    // any process is touched.
                    if (health != null) { int? httpPort = health.Value<int?>("mcpPort"); if (httpPort.HasValue && httpPort.Value != port) throw new ServiceRestartFailure("SERVICE_PORT_MISMATCH", string.Format("已有服务使用端口 {0}，请求端口为 {1}；未结束任何进程。", httpPort.Value, port)); }
                    var observed = runtime.FindServiceProcesses(); r["observedProcesses"] = new JArray(observed.Select(p => p.ToJson()));
                    var scoped = observed.Where(p => p.OwnerSid == runtime.OwnerSid && p.SessionId == runtime.SessionId).ToList();
                    // Scope is restricted to the caller's SID and session first. Any process in
                    // that scope at a different path aborts the run rather than killing it.
                    if (scoped.Any(p => !Matches(p, runtime, path))) throw new ServiceRestartFailure("SERVICE_TARGET_MISMATCH", "当前账户/会话中的服务不属于指定安装路径；请核对 serverExe 与 observedProcesses，未结束任何进程。");
                    if (scoped.Count > 1) throw new ServiceRestartFailure("SERVICE_TARGET_AMBIGUOUS", "检测到多个匹配服务，无法唯一确定重启目标；未结束任何进程。");
                    var target = scoped.SingleOrDefault();
                    // When health answered, its serverPid must equal the single scoped process;
                    // with no health response, target may be null and no process is stopped.
                    if (health != null && (target == null || health.Value<int?>("serverPid") != target.Pid)) throw new ServiceRestartFailure("SERVICE_TARGET_MISMATCH", "控制接口的 PID 与当前账户、会话和安装路径的服务不一致；不会跨账户/会话结束进程。");
                    // Processes exist, but none are in this scope, so nothing is killed across
                    // accounts.
                    if (target == null && observed.Count > 0) throw new ServiceRestartFailure("SERVICE_TARGET_SCOPE_MISMATCH", "仅检测到其他账户或会话的服务；请在正确账户和会话运行 CLI，不会跨账户/会话强杀。");
                    r["oldProcess"] = target==null?null:target.ToJson();
                    if (target != null)
                    {
                        r["stage"]="stop";
                        using (var process = runtime.OpenVerifiedProcess(target))
                        {
                            // A Kill failure is ignored only if the process has already exited.
                            // The exit wait is capped at 5 s, and a timeout prevents the start
                            // stage.
                            if (process != null && !process.HasExited) { try { process.Kill(); } catch { if (!process.HasExited) throw; } if (!process.WaitForExit(Math.Min(timeoutMs, 5000))) throw new ServiceRestartFailure("SERVICE_STOP_TIMEOUT", "已请求结束旧服务，但未在限定时间内确认退出；不会启动新服务。"); }
                            r["oldProcessStopped"]=true;
                        }
                    }
                    if (cleanupHiddenHosts)
                    {
                        r["stage"] = "cleanup_hidden_hosts";
                        var cleanup = HiddenSpreadsheetCleanup.Run(runtime, timeoutMs); r["hiddenHostCleanup"] = cleanup;
                        if (!cleanup.Value<bool>("success")) throw new ServiceRestartFailure("HIDDEN_HOST_CLEANUP_FAILED", "部分隐藏 ET/Excel 进程清理失败；已中止新服务启动，请查看 hiddenHostCleanup.processes 的逐进程错误。");
                    }
                    r["stage"]="recheck";
                    // Any same-scope process still present after the stop is treated as a
                    // concurrent start; it is reported but not killed.
                    var late = runtime.FindServiceProcesses(); if (late.Any(p => p.OwnerSid == runtime.OwnerSid && p.SessionId == runtime.SessionId))
                    {
                        r["remainingProcesses"] = new JArray(late.Select(p => p.ToJson()));
                        throw new ServiceRestartFailure("SERVICE_RESTART_RACE", "结束旧服务后检测到并发启动的服务进程；未再次强杀，也未继续启动。请查询 service status。");
                    }
                    r["stage"]="start"; r["startAttempted"]=true;
                    runtime.Start(path, port); r["launchMode"] = runtime.LaunchMode; r["stage"]="ready";
                    long start = runtime.ElapsedMilliseconds; Exception last = null;
                    do {
                        // Remaining time is floored at 1 ms. With timeoutMs 5000 and 4900 elapsed,
                        // remaining is 100, so the probe gets 100 and not 750.
                        int remaining = (int)Math.Max(1, timeoutMs - (runtime.ElapsedMilliseconds - start));
                        Exception healthError; var live = runtime.QueryHealth(Math.Min(remaining, 750), out healthError); last = healthError; r["health"]=live; r["healthError"]=ErrorDetails(healthError);
                        if (live != null) { int? httpPort = live.Value<int?>("mcpPort"); if (httpPort.HasValue && httpPort.Value != port) throw new ServiceRestartFailure("SERVICE_PORT_MISMATCH", "新服务健康响应的 MCP 端口不匹配。"); }
                        // Beyond IsHealthyForPort, mcpPort must equal port exactly; a null value
                        // fails this comparison.
                        if (ServiceCommand.IsHealthyForPort(live, port) && live.Value<int?>("mcpPort") == port)
                        {
                            // A missing serverPid becomes 0, which leaves fresh null, which makes
                            // Matches false and throws.
                            int newPid=live.Value<int?>("serverPid") ?? 0; var fresh=newPid>0?runtime.InspectProcess(newPid):null; if (!Matches(fresh,runtime,path)) throw new ServiceRestartFailure("SERVICE_NEW_TARGET_MISMATCH", "健康响应对应进程的账户、会话或程序路径不匹配，不能宣告重启成功。");
                            // The instance counts as unchanged if the PID and start time equal the
                            // old target's, or if the serverInstanceId equals the previous
                            // health's non-empty value.
                            string oldId=health==null?null:health.Value<string>("serverInstanceId"); if((target!=null&&fresh.Pid==target.Pid&&fresh.StartTimeUtcTicks==target.StartTimeUtcTicks)||(!string.IsNullOrEmpty(oldId)&&oldId==live.Value<string>("serverInstanceId"))) throw new ServiceRestartFailure("SERVICE_INSTANCE_UNCHANGED", "健康响应仍属于旧实例，未完成重启。");
                            r["newProcess"] = fresh.ToJson(); r["success"]=true; r["started"]=true; r["stage"]="complete"; r["message"]=target == null ? "未发现旧服务，CLI 已独立启动服务并确认就绪。" : "CLI 已独立强制重启服务并确认新实例就绪，无需 VBA 插件参与。"; return r;
                        }
                        // An exit code from the launched process ends polling early instead of
                        // waiting out the timeout.
                        var exit = runtime.StartedProcessExitCode(); if (exit.HasValue) { r["processExitCode"]=exit.Value; throw new ServiceRestartFailure("SERVICE_START_EXITED", "新服务已退出，ExitCode="+exit.Value); }
                        runtime.Delay(Math.Min(150, remaining));
                    } while (runtime.ElapsedMilliseconds - start < timeoutMs);
                    // Only the last probe's error decides between an access-denied failure and a
                    // plain timeout.
                    if (AccessDenied(last)) throw new ServiceRestartFailure("SERVICE_HEALTH_ACCESS_DENIED", "服务启动请求已提交，但控制接口访问被拒绝，无法确认新服务就绪。", last);
                    throw new ServiceRestartFailure("SERVICE_READY_TIMEOUT", "已提交服务启动请求，但控制接口/MCP 未在限定时间内就绪；不能宣告重启成功。");
                }
            } catch (Exception e) {
                // Failures come back as the result object rather than as thrown exceptions. Codes
                // not supplied by ServiceRestartFailure are built from the stage; for example,
                // stage "stop" with a denied kill gives "SERVICE_STOP_ACCESS_DENIED".
                string stage=(string)r["stage"]; bool denied=AccessDenied(e); r["errorCode"]=(e is ServiceRestartFailure)?((ServiceRestartFailure)e).Code:"SERVICE_"+stage.ToUpperInvariant()+(denied?"_ACCESS_DENIED":"_FAILED");
                r["message"]="强制重启失败（"+stage+"）："+e.Message; r["error"]=ErrorDetails(e); if(denied)r["permissionHint"]="系统拒绝访问或安全策略禁止。请核对 CLI 与服务的运行账户及权限；尚无证据确认是 WPS 沙箱，不会尝试绕过限制。";return r;
            }
        }
    }
}

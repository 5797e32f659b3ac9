/*
 * Restarts the Office or WPS host that has the workspace's host file open, then reconnects it
 * through the local MCP service. Run parses the options and takes a per-workspace named mutex. It
 * then checks the session record and takes one of four paths: a dry-run check, a resume, a
 * service-driven reopen, or a kill of the verified host processes followed by a service relaunch.
 * Each path except the dry run ends in CompleteConnection, which calls recover_host_connection,
 * re-verifies the new process and rewrites the session record. Results go out as one compact JSON
 * line on stdout, and also to the --out file when one is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELRIZO.HostRecovery;

namespace talrario;

internal static class RestartFileCommand
{
    /// <summary>
    /// Returns the process exit code: 0 when the dry run succeeds or the connection completes, 1
    /// otherwise.
    /// </summary>
    internal static int Run(string[] args)
    {
        string? workspace = null, output = null, launchId = null;
        var force = false;
        // These progress flags live outside the try so the final catch can report exactly which
        // side effects already happened. For example, launchRequested true with launchSubmitted
        // false is reported as launchOutcomeUnknown.
        var killed = false;
        var mainKilled = false;
        var launchSubmitted = false;
        var launchRequested = false;
        var silent = false;
        // Defaults to a skipped save, so the result and the failure report always carry a save
        // object, even when no save was attempted.
        var save = new JObject { ["attempted"] = false, ["saved"] = false, ["status"] = "skipped" };
        var saveTimeoutMs = 8000;
        var reopen = false;
        var resume = false;
        var timeoutMs = 60000;
        try
        {
            // Valued options consume the next argument through ++i. A valued option given as the
            // last argument fails its length check and falls through to the
            // unknown/incomplete-argument exception.
            for (var i = 0; i < args.Length; i++)
                if (args[i] == "--reopen") { reopen = true; }
                else if (args[i] == "--resume") resume = true;
                else if (args[i] == "--connect-timeout-ms" && i + 1 < args.Length)
                {
                    // The value must parse and lie in the range 1000–90000. For example, "500"
                    // parses but is rejected.
                    if (!int.TryParse(args[++i], out timeoutMs) || timeoutMs < 1000 || timeoutMs > 90000) throw new ArgumentException("--connect-timeout-ms 必须为 1000–90000 毫秒。");
                }
                else if (args[i] == "--force") force = true;
                else if (args[i] == "--silent") silent = true;
                else if (args[i] == "--save-timeout-ms" && i + 1 < args.Length)
                {
                    if (!int.TryParse(args[++i], out saveTimeoutMs) || saveTimeoutMs < 100 || saveTimeoutMs > 60000) throw new ArgumentException("--save-timeout-ms 必须为 100–60000 毫秒。");
                }
                else if (args[i] == "--workspace" && i + 1 < args.Length) workspace = args[++i];
                else if (args[i] == "--out" && i + 1 < args.Length) output = args[++i];
                else throw new ArgumentException("未知/不完整参数: " + args[i]);
            // --reopen, --resume and --force/--silent select mutually exclusive modes, so any
            // combination of them is rejected before anything is touched.
            if (reopen && (force || silent || resume)) throw new ArgumentException("--reopen 不能与 --force/--silent/--resume 合用。");
            if (resume && (force || silent)) throw new ArgumentException("--resume 不能与 --force/--silent 合用。");
            if (force && silent) throw new ArgumentException("--force 和 --silent 请只指定一个。");
            // Silent is a variant of force, so after this line silent runs take the kill path,
            // with a timed save attempt first.
            force |= silent;
            // An explicit --workspace wins. Otherwise the root found from the current directory is
            // used, and then the workspacePath of the prepared project context.
            workspace ??= Program.FindWorkspaceRoot(Directory.GetCurrentDirectory()) ?? (string?)Program.ReadPreparedProjectContext()?["workspacePath"];
            if (string.IsNullOrWhiteSpace(workspace)) throw new InvalidOperationException("请在 VBA 工作区执行或指定 --workspace。");
            workspace = Path.GetFullPath(workspace);
            var context = Path.Combine(workspace, "vba_project.json");
            var sessionPath = Path.Combine(workspace, ".selrizo-host-session.json");
            if (!File.Exists(sessionPath)) throw new InvalidOperationException("缺少可靠宿主记录。请用新版插件导出/连接此工程后再使用；不能仅凭 HostType=excel 猜测 Office/WPS。");
            // The mutex name is derived from the workspace, so only runs against the same
            // workspace exclude each other.
            using var busy = new Mutex(false, HostRecoverySession.MutexName(workspace));
            bool locked;
            // WaitOne(0) does not block, so a second concurrent run fails at once instead of
            // queueing. An abandoned mutex still grants ownership to this thread.
            try { locked = busy.WaitOne(0); }
            catch (AbandonedMutexException) { locked = true; /* 已消费记录会在下面拒绝重放 */ }
            if (!locked) throw new InvalidOperationException("当前工程已有重启任务执行中。");
            try
            {
                var projectJson = JObject.Parse(File.ReadAllText(context, Encoding.UTF8));
                var record = JObject.Parse(File.ReadAllText(sessionPath, Encoding.UTF8));
                // 优先使用最新项目信息中的路径，避免旧恢复记录仍指向已重命名前的工作簿/文字档。
                var file = (string?)projectJson["HostFile"];
                // The last argument is true only for --resume and --reopen runs.
                HostRecoverySession.ValidateRecord(record, workspace, file, resume || reopen);
                file = Path.GetFullPath(file!);
                // Both the target document and the recorded host executable must still exist
                // before any process is killed or any launch is requested.
                if (!File.Exists(file) || !File.Exists((string)record["hostExecutable"]!)) throw new FileNotFoundException("原宿主程序或目标文件已不存在，停止重启。");
                if (output != null)
                {
                    output = Path.GetFullPath(output);
                    Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                    // 先原子保留同一条输出出口，防止保存/关闭后因本地写入问题失去回执。
                    using var reserve = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                    reserve.WriteByte(0);
                }
                // dryRun starts as !force. The warning text differs between silent mode (a timed
                // save is attempted) and plain force (no save).
                var result = new JObject
                {
                    ["success"] = true,
                    ["command"] = "restart-file",
                    ["workspacePath"] = workspace,
                    ["hostFilePath"] = file,
                    ["hostExecutable"] = record["hostExecutable"],
                    ["hostSuite"] = record["hostSuite"],
                    ["hostProcessId"] = record["hostProcessId"],
                    ["dryRun"] = !force,
                    ["silent"] = silent,
                    ["warning"] = silent ? "静默模式仅限时尝试保存目标文件，失败也继续强制退出。其他文档不自动保存，未保存修改可能丢失。" : "强制重启不会保存：目标宿主及其 WPS 主窗口中的其他文档均可能关闭，未保存修改将丢失。",
                };
                // Resume neither kills nor launches anything. It only retries the connection stage
                // against the already restarted host.
                if (resume)
                {
                    result["dryRun"] = false;
                    result["resumed"] = true;
                    result.Remove("warning");
                    return CompleteConnection(result, record, workspace, file, timeoutMs, output);
                }
                // Reopen never kills a process. It asks the service to confirm check_reopen
                // support, then persists the consumed record, then requests the launch.
                if (reopen)
                {
                    result["dryRun"] = false;
                    result["reopenOnly"] = true;
                    result.Remove("warning");
                    var ready = ServiceCommand.EnsureRunning(Program.ReadConfiguredMcpPort(), 15000);
                    if (!ready.Success) throw new InvalidOperationException(ready.Message);
                    // The "N" format gives 32 hex digits with no hyphens.
                    launchId = Guid.NewGuid().ToString("N");
                    using (var service = new McpClient(Program.ReadConfiguredMcpPort()))
                    {
                        var probe = service.CallTool("launch_restart_host", new JObject { ["workspacePath"] = workspace, ["action"] = "check_reopen" }, 10000);
                        if (!((JToken)probe).Value<bool?>("success").GetValueOrDefault()) throw new InvalidOperationException("服务不支持重新打开，请更新服务：" + (string?)probe["message"]);
                        // The record is marked consumed and written before the launch call. If the
                        // call fails or throws, the record cannot be replayed as a fresh restart.
                        record["consumed"] = true; record["restartLaunchId"] = launchId!; record["restartAttemptedAtUtc"] = DateTime.UtcNow.ToString("o");
                        HostRecoverySession.Write(workspace, record);
                        // Set before the call, so an exception inside CallTool is reported as an
                        // unknown launch outcome with resume allowed.
                        launchRequested = true;
                        var launch = service.CallTool("launch_restart_host", new JObject { ["workspacePath"] = workspace, ["action"] = "launch", ["launchId"] = launchId! }, 15000);
                        if (!((JToken)launch).Value<bool?>("success").GetValueOrDefault()) throw new InvalidOperationException("重新打开未确认；不要重放，请检查文档并使用 --resume：" + (string?)launch["message"]);
                        launchSubmitted = true;
                        result["launchId"] = launchId;
                        result["launchMode"] = "server"; result["launchServerPid"] = launch["launchServerPid"]; result["launchedProcessId"] = launch["launchedProcessId"];
                        result["launchSubmitted"] = true; result["killed"] = false; result["mainKilled"] = false;
                    }
                    return CompleteConnection(result, record, workspace, file, timeoutMs, output);
                }
                // Null means the recorded PID no longer exists. A PID that now belongs to a
                // different process throws instead.
                using var original = FindAndVerifyProcess(record);
                var mainRecord = record["hostMainProcess"] as JObject;
                // Older WPS records may lack the main process. It is looked up from the original
                // process and stored in the record, which is persisted by the Write before the
                // kill.
                if (mainRecord == null && original != null && (string?)record["hostSuite"] == "wps")
                {
                    mainRecord = HostRecoverySession.FindWpsMainProcess(original);
                    record["hostMainProcess"] = mainRecord;
                }
                using var main = mainRecord == null ? null : FindAndVerifyProcess(mainRecord);
                result["hostMainProcess"] = mainRecord;
                result["processRunning"] = original != null;
                // Without force, nothing is killed, launched or written to the session record. The
                // run ends with exit code 0 and guidance on the arguments to use next.
                if (!force)
                {
                    // 只检查：本次执行尚未关闭或打开任何文件。
                    result["requiresForce"] = true;
                    result["executionRequired"] = true;
                    result["recommendedArguments"] = new JArray("restart-file", "--workspace", workspace, "--silent");
                    result["aiGuidance"] = "这里只检查，尚未打开或重启文件。用户说重启文件即指当前工作区 HostFile，无需再次询问同意，直接按 recommendedArguments 执行一次并指定新的 --out。目标文档关闭或宿主退出且磁盘文件仍存在时使用 --reopen（允许已消费记录且不强杀）；仅连接错误不能当作关闭证据。recover_host_connection/--resume 不会打开文件。";
                    return Emit(result, output, 0);
                }
                // 强杀宿主属于有副作用操作：先确保服务运行，并询问服务是否
                // 允许 launch_restart_host。服务拒绝时不杀进程。
                var ensured = ServiceCommand.EnsureRunning(Program.ReadConfiguredMcpPort(), 15000);
                if (!ensured.Success) throw new InvalidOperationException("服务启动失败，未重启宿主：" + ensured.Message);
                using (var service = new McpClient(Program.ReadConfiguredMcpPort()))
                {
                    var probe = service.CallTool("launch_restart_host", new JObject { ["workspacePath"] = workspace, ["action"] = "check" }, 10000);
                    if (!((JToken)probe).Value<bool?>("success").GetValueOrDefault())
                        throw new InvalidOperationException("服务不支持或拒绝宿主启动，未关闭文件：" + (string?)probe["message"]);
                }
                // 生成新的启动标识，并在强杀前先落盘。
                launchId = Guid.NewGuid().ToString("N");
                // The consumed flag, launch id and attempt time are written before any kill. A
                // crash after the kill therefore still leaves a record that blocks a blind repeat.
                record["consumed"] = true; record["restartLaunchId"] = launchId; record["restartAttemptedAtUtc"] = DateTime.UtcNow.ToString("o");
                HostRecoverySession.Write(workspace, record);
                // 静默模式只给目标宿主一个限时机会保存目标文件；
                // 失败或超时仍强制释放文件。
                if (silent && original != null && !original.HasExited)
                    save = RestartSaveWorker.Attempt(record, file, saveTimeoutMs);
                // In plain force mode, save keeps its skipped default, so saved is false and
                // possibleDataLoss is true.
                result["save"] = save;
                result["saved"] = (bool)save["saved"]!;
                result["possibleDataLoss"] = !(bool)save["saved"]!;
                result["otherDocumentsMayLoseChanges"] = true;
                // The WPS main process is killed first. It is verified again just before Kill,
                // because the PID could have been reused since the lookup.
                if (main != null && !main.HasExited)
                {
                    VerifyProcess(mainRecord!, main);
                    main.Kill();
                    mainKilled = true;
                    if (!main.WaitForExit(10_000)) throw new TimeoutException("WPS 主进程尚未退出，未重新打开文件。");
                }
                // If the original already exited, for example together with the WPS main process,
                // killed stays false but the exit is still awaited.
                if (original != null)
                {
                    if (!original.HasExited)
                    {
                        VerifyProcess(record, original);
                        original.Kill();
                        killed = true;
                    }
                    // 只有确认原进程离开后才提交重新打开，避免双开/锁冲突。
                    if (!original.WaitForExit(10_000)) throw new TimeoutException("原宿主尚未退出，未提交重新打开。");
                }
                // Waits for the host's file lock to clear, so the relaunched host does not hit a
                // lock conflict on the document.
                WaitUntilUnlocked(file);
                result["launchMode"] = "server";
                result["launchId"] = launchId;
                using (var serverClient = new McpClient(Program.ReadConfiguredMcpPort()))
                {
                    // As in the reopen path, this is set before the request, so a throwing call
                    // reports launchOutcomeUnknown.
                    launchRequested = true;
                    var serverLaunch = serverClient.CallTool("launch_restart_host", new JObject { ["workspacePath"] = workspace, ["action"] = "launch", ["launchId"] = launchId }, 15000);
                    if (!((JToken)serverLaunch).Value<bool?>("success").GetValueOrDefault())
                        throw new InvalidOperationException("服务启动宿主未确认；禁止重复重启，请检查文档并使用 --resume：" + (string?)serverLaunch["message"]);
                    launchSubmitted = true;
                    result["launchedProcessId"] = serverLaunch["launchedProcessId"];
                    result["launchServerPid"] = serverLaunch["launchServerPid"];
                }
                result["killed"] = killed; result["mainKilled"] = mainKilled; result["launchSubmitted"] = true;
                // A submitted launch does not mean the document is ready. Only
                // CompleteConnection's success branch sets this to true.
                result["documentReadyConfirmed"] = false;
                result["message"] = "已用记录中的原宿主提交打开。请等待文档和插件加载；不会自动重试强杀。";
                return CompleteConnection(result, record, workspace, file, timeoutMs, output);
            }
            finally { busy.ReleaseMutex(); }
        }
        catch (Exception ex)
        {
            // Failures before the connection stage are printed to stdout only, with output passed
            // as null, and exit with 1. resumeAllowed mirrors launchRequested, and safeToRetry is
            // always false here.
            return Emit(new JObject { ["success"] = false, ["command"] = "restart-file", ["errorCode"] = "HOST_RESTART_FAILED", ["message"] = ex.Message, ["killed"] = killed, ["mainKilled"] = mainKilled, ["launchSubmitted"] = launchSubmitted, ["launchRequested"] = launchRequested, ["launchOutcomeUnknown"] = launchRequested && !launchSubmitted, ["launchId"] = launchId, ["launchMode"] = "server", ["resumeAllowed"] = launchRequested, ["safeToRetry"] = false, ["save"] = save, ["saved"] = (bool)save["saved"]! }, null, 1);
        }
    }

    /// <summary>
    /// Starts pessimistic, with success false. stage advances service → connection → registration →
    /// connected, so any failure reports where it stopped.
    /// </summary>
    private static int CompleteConnection(JObject result, JObject oldRecord, string workspace, string file, int timeoutMs, string? output)
    {
        result["success"] = false;
        result["projectConnected"] = false;
        result["stage"] = "service";
        try
        {
            var port = Program.ReadConfiguredMcpPort();
            var ready = ServiceCommand.EnsureRunning(port, 15000);
            if (!ready.Success) throw new InvalidOperationException(ready.Message);
            result["stage"] = "connection";
            using var service = new McpClient(port);
            var payload = new JObject
            {
                ["hostFilePath"] = file,
                ["hostExecutable"] = oldRecord["hostExecutable"],
                ["timeoutMs"] = timeoutMs,
            };
            // The call timeout exceeds the service's own timeoutMs by 5000 ms. With the default
            // 60000, the client waits up to 65000 ms, so the service can report its own timeout
            // first.
            var connection = service.CallTool("recover_host_connection", payload, timeoutMs + 5000);
            result["connection"] = connection;
            if (!((JToken)connection).Value<bool?>("success").GetValueOrDefault())
            {
                // The service's stage, errorCode and message are used when present, with local
                // defaults otherwise.
                result["stage"] = connection["stage"] ?? "connection";
                result["errorCode"] = connection["errorCode"] ?? "HOST_CONNECTION_FAILED";
                result["message"] = connection["message"] ?? "项目连接尚未完成";
                result["resumeAllowed"] = true;
                result["safeToRetry"] = false;
                return Emit(result, output, 1);
            }
            result["stage"] = "registration";
            // A fresh record is captured from the PID that the service reported. It replaces the
            // stored record only if its executable path and start ticks match, which rules out PID
            // reuse between connection and capture.
            using var opened = Process.GetProcessById(((JToken)connection).Value<int>("hostPid"));
            var verified = HostRecoverySession.CaptureProcess(opened, workspace, file);
            if (!HostRecoverySession.SamePath((string?)verified["hostExecutable"], (string?)oldRecord["hostExecutable"]) || ((JToken)verified).Value<long>("hostProcessStartUtcTicks") != ((JToken)connection).Value<long>("hostProcessStartUtcTicks"))
                throw new InvalidOperationException("连接后的宿主身份发生变化，未刷新恢复记录。");
            HostRecoverySession.Write(workspace, verified);
            result["hostProcessId"] = verified["hostProcessId"];
            result["success"] = true;
            result["stage"] = "connected";
            // 只有 VBA 和插件桥接都握手成功才允许进入此分支。
            result["documentReadyConfirmed"] = true;
            result["projectConnected"] = true;
            result["message"] = "文件已打开，VBA 已初始化，目标项目桥接已连接。";
            return Emit(result, output, 0);
        }
        catch (Exception ex)
        {
            result["errorCode"] = "HOST_CONNECTION_FAILED";
            result["message"] = ex.GetBaseException().Message;
            result["safeToRetry"] = false;
            result["resumeAllowed"] = true;
            // Passes on an operationId that the failing call attached to the exception's Data, so
            // the attempt can be traced.
            if (ex.Data["operationId"] != null) result["operationId"] = ex.Data["operationId"]!.ToString();
            return Emit(result, output, 1);
        }
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id, which is mapped to
    /// null. A verification failure disposes the process before rethrowing, so no handle is left
    /// open.
    /// </summary>
    private static Process? FindAndVerifyProcess(JObject record)
    {
        Process process;
        try { process = Process.GetProcessById((int)record["hostProcessId"]!); }
        catch (ArgumentException) { return null; }
        try
        {
            VerifyProcess(record, process);
            return process;
        }
        catch { process.Dispose(); throw; }
    }

    private static void VerifyProcess(JObject record, Process process)
    {
        // Reading Handle forces the process to be opened, so access errors surface here rather
        // than at Kill.
        _ = process.Handle;
        // StartTime is local time. It is converted to UTC so its ticks compare directly with the
        // recorded hostProcessStartUtcTicks. The start time and the executable path must both
        // match.
        var started = process.StartTime; started = started.ToUniversalTime();
        if (started.Ticks != (long)record["hostProcessStartUtcTicks"]! ||
            !HostRecoverySession.SamePath(HostRecoverySession.ExecutablePath(process), (string)record["hostExecutable"]!))
            throw new InvalidOperationException("PID 已复用或实际 EXE 与记录不一致，拒绝终止任何进程。");
    }

    /// <summary>
    /// An exclusive FileShare.None open succeeds only once no other handle is held on the file. It
    /// retries every 200 ms, roughly 50 attempts. After 10 s the exception filter turns false and
    /// the IOException propagates.
    /// </summary>
    private static void WaitUntilUnlocked(string file)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            try { using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None)) return; }
            catch (IOException) when (watch.ElapsedMilliseconds < 10_000) { Thread.Sleep(200); }
        }
    }

    private static int Emit(JObject value, string? path, int code)
    {
        // The JSON is written without indentation, so stdout always carries exactly one line per
        // run.
        var json = value.ToString(Formatting.None);
        if (path != null)
        {
            path = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // CreateNew fails if the file exists. An exception here propagates before the console
            // write, so nothing is printed in that case.
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            // UTF8Encoding(false) writes the file without a byte order mark.
            using var writer = new StreamWriter(file, new UTF8Encoding(false));
            writer.Write(json);
        }
        Console.WriteLine(json);
        return code;
    }
}

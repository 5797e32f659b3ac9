/*
 * Manages a shared local server process through a named control pipe. Run parses the service
 * arguments and dispatches to status, start, restart or a forced restart through
 * ForceServiceRestart, then writes a JSON result to the console and, with --out, to a file. Each
 * health query or control request is sent as length-prefixed JSON over the pipe. EnsureRunning
 * launches the server under a named mutex and polls until the control pipe and the MCP port report
 * ready. A plain restart holds a lifecycle lock, asks the server to exit if it is idle, waits for
 * the exit, then reuses EnsureRunning. outputPath is per-thread state: each Run resets it and
 * EmitObject reads it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talrario {
    /// <summary>
    /// 以本地控制管道为核心的服务运维命令。
    ///
    /// status 通过控制管道查询健康状态；start 在服务未运行时启动服务，
    /// 并等待控制管道与 MCP 端口就绪；端口被现有实例占用时拒绝接管该实例。
    /// service restart 不杀进程，改为向控制管道发送受控退出请求，
    /// 由服务判断是否闲置，退出后再重新启动。
    /// </summary>
    internal static class ServiceCommand {
        const string ControlPipeName="selrizo-server-control";
        /// <summary>
        /// Named mutex that serializes server launches across CLI processes. The Local\ prefix
        /// scopes it to the current session.
        /// </summary>
        internal const string LifecycleMutexName="Local\\SELRIZO-CLI-Service-Start";
        /// <summary>
        /// Is ThreadStatic, so concurrent Run calls on different threads keep separate output
        /// targets. Run clears it first, so a path from an earlier call never carries over.
        /// </summary>
        [ThreadStatic] static string outputPath;

        internal static int Run(string[] args,int start,int configuredPort) {
            outputPath=null;
            // Pre-scans for --out so that errors emitted from the parsing loop below, such as an
            // invalid port, also reach the file. When --out is repeated, the last one wins.
            for(int index=start+1;index+1<args.Length;index++) if(EqualsArg(args[index],"--out")) outputPath=args[index+1];
            // Defaults to status when no action is given. The action is trimmed and lower-cased,
            // so " Restart" works.
            string action=start<args.Length?(args[start]??"").Trim().ToLowerInvariant():"status";
            int port=configuredPort,timeout=15000; bool force=false,cleanupHiddenHosts=false; string serverExePath=null;
            for(int i=start+1;i<args.Length;i++){
                if(EqualsArg(args[i],"--out") && i+1<args.Length){ outputPath=args[++i]; continue; }
                // A second --force, --cleanup-hidden-hosts or --server-exe is not matched here and
                // falls through to the unknown-argument error.
                if(EqualsArg(args[i],"--force") && !force){ force=true; continue; }
                if(EqualsArg(args[i],"--cleanup-hidden-hosts") && !cleanupHiddenHosts){ cleanupHiddenHosts=true; continue; }
                if(EqualsArg(args[i],"--server-exe") && serverExePath==null && i+1<args.Length){ serverExePath=args[++i]; continue; }
                // --port and --mcp-port are aliases, and the later one wins. Values outside
                // 1..65535 or non-numeric values exit 1.
                if((EqualsArg(args[i],"--port")||EqualsArg(args[i],"--mcp-port")) && i+1<args.Length) {
                    if(!int.TryParse(args[++i],out port) || port<=0 || port>65535) return Emit(false,"端口无效",null,1);
                    continue;
                }
                if((EqualsArg(args[i],"--timeout")&&i+1<args.Length)) {
                    if(!int.TryParse(args[++i],out timeout) || timeout<=0) return Emit(false,"超时时间无效",null,1);
                    continue;
                }
                return Emit(false,"未知 service 参数: "+args[i],null,1);
            }
            // --force is valid only with restart, and --server-exe and --cleanup-hidden-hosts are
            // valid only together with --force.
            if(((force&&action!="restart")||((serverExePath!=null||cleanupHiddenHosts)&&!force)))
                return Emit(false,"--force 仅用于 service restart；--server-exe 和 --cleanup-hidden-hosts 仅用于 service restart --force",null,1);
            if(force) {
                JObject semanticResult;
                try {
                    if(!string.IsNullOrWhiteSpace(outputPath)) {
                        var probePath=Path.GetFullPath(outputPath);
                        Directory.CreateDirectory(Path.GetDirectoryName(probePath));
                        // Probes that the output file can be written before the forced restart
                        // begins. An existing file is opened and left as it is (the output
                        // overwrites it later); a new one is created and DeleteOnClose removes it.
                        var probeExists=File.Exists(probePath);
                        using(new FileStream(probePath,probeExists?FileMode.Open:FileMode.CreateNew,FileAccess.Write,FileShare.None,1,probeExists?FileOptions.None:FileOptions.DeleteOnClose)) { }
                    }
                    using(var runtime=new WindowsServiceRestartRuntime()) {
                        semanticResult=ForceServiceRestart.Run(runtime,port,timeout,serverExePath,cleanupHiddenHosts);
                    }
                } catch(Exception ex) {
                    // 预检失败视为未开始重启，仍输出失败 JSON
                    semanticResult=new JObject {
                        ["success"]=false,
                        ["forced"]=true,
                        ["stage"]="preflight",
                        ["errorCode"]="SERVICE_PREFLIGHT_FAILED",
                        ["message"]=ex.Message,
                        ["started"]=false,
                        ["startAttempted"]=false,
                        ["oldProcessStopped"]=false,
                        ["error"]=ForceServiceRestart.ErrorDetails(ex),
                        ["sandboxConfirmed"]=false
                    };
                    Console.WriteLine(semanticResult.ToString(Formatting.Indented));
                    return 1;
                }
                // The forced path exits 0 only when the result's "success" is true.
                return EmitObject(semanticResult,semanticResult.Value<bool>("success")?0:1);
            }
            if(action=="status") {
                // Status waits at most 2500 ms, even when --timeout is larger.
                JObject health=QueryHealth(Math.Min(timeout,2500));
                bool healthy=IsHealthyForPort(health,port);
                // A reachable server that is not ready, or one on another port, still exits 2, the
                // same as an unreachable one.
                return Emit(healthy,health==null?"服务未运行或控制管道不可达":(healthy?"服务已运行并就绪":BuildUnhealthyMessage(health,port)),health,healthy?0:2);
            }
            if(action=="start") {
                var result=EnsureRunning(port,timeout);
                return Emit(result.Success,result.Message,result.Health,result.Success?0:result.FailureExitCode,result.Started);
            }
            // Every restart failure exits 1, whatever FailureExitCode the result carries.
            if(action=="restart") { var result=Restart(port,timeout); return Emit(result.Success,result.Message,result.Health,!result.Success?1:0,result.Started); }
            return Emit(false,"service 仅支持 status / start / restart",null,1);
        }

        /// <summary>
        /// Is a fast unlocked check, then the launch mutex, a re-check under the lock, a launch and
        /// polling until ready. The caller's timeout bounds both the lock wait and the polling.
        /// </summary>
        internal static EnsureResult EnsureRunning(int port,int timeoutMs)
        {
            JObject health=QueryHealth(1000);
            if(IsHealthyForPort(health,port)) return new EnsureResult{Success=true,Message="服务已运行",Health=health};
            // A server answered but is not ready for this port. A port mismatch yields exit code
            // 1, anything else yields 2. The existing instance is left as it is.
            if(health!=null) {
                int? existingPort=health.Value<int?>("mcpPort");
                bool portMismatch=existingPort.HasValue && existingPort.Value!=port;
                return new EnsureResult{Success=false,Message=BuildUnhealthyMessage(health,port),Health=health,FailureExitCode=portMismatch?1:2};
            }
            using(Mutex mutex=new Mutex(false,LifecycleMutexName)) {
                bool lockTaken=false;
                try {
                    // The wait is clamped to 1000..10000 ms. For example, a timeout of 15000 waits
                    // 10000, and 500 waits 1000.
                    try { lockTaken=mutex.WaitOne(Math.Max(1000,Math.Min(timeoutMs,10000))); }
                    catch(AbandonedMutexException) { lockTaken=true; }
                    if(!lockTaken) return new EnsureResult{Success=false,Message="等待其他 CLI 启动服务超时"};
                    // Re-checks under the lock because another CLI may have finished launching the
                    // server while this one waited.
                    health=QueryHealth(1000);
                    if(IsHealthyForPort(health,port)) return new EnsureResult{Success=true,Message="服务已由其他进程启动",Health=health};
                    // Reports a process named selrizo-server with no reachable pipe instead of
                    // launching a second copy.
                    if(Process.GetProcessesByName("selrizo-server").Length!=0)
                        return new EnsureResult{Success=false,Message="检测到服务进程但控制管道不可达；请执行 selrizo-cli service restart 诊断处理"};
                    string serverExe=ResolveServerExePath();
                    if(serverExe==null) return new EnsureResult{Success=false,Message="未找到安装目录中的 selrizo-server.exe",FailureExitCode=1};
                    var argumentsBuilder=new StringBuilder("--mcp-port ").Append(port);
                    string arguments=argumentsBuilder.ToString();
                    Process process;
                    if(!TryStartSharedService(serverExe,arguments,out process)) return new EnsureResult{Success=false,Message="启动 selrizo-server.exe 失败",FailureExitCode=1};
                    // Allows at least 2000 ms for readiness. Each round sleeps 150 ms and then
                    // queries for up to 750 ms.
                    DateTime deadline=DateTime.UtcNow.AddMilliseconds(Math.Max(2000,timeoutMs));
                    do {
                        Thread.Sleep(150);
                        health=QueryHealth(750);
                        if(IsHealthyForPort(health,port)) return new EnsureResult{Success=true,Started=true,Message="服务已启动",Health=health};
                        // process is null when the shell path launched the server, so early-exit
                        // detection only works after the Process.Start fallback. Exceptions from
                        // HasExited or ExitCode are ignored.
                        try { if(process!=null && process.HasExited && health==null) return new EnsureResult{Success=false,Message="服务启动后立即退出，ExitCode="+process.ExitCode,FailureExitCode=1}; } catch { }
                    } while(DateTime.UtcNow<deadline);
                    return new EnsureResult{Success=false,Message="服务启动超时，未达到 MCP 就绪状态",Health=health};
                } finally {
                    // Releases only when this call owns the mutex. Releasing an unowned mutex
                    // would throw.
                    if(lockTaken) { try { mutex.ReleaseMutex(); } catch { } }
                }
            }
        }
        internal sealed class EnsureResult
        {
            public bool Success { get; set; }
            public bool Started { get; set; }
            public string Message { get; set; }
            public JObject Health { get; set; }
            /// <summary>
            /// Defaults to 2, the same code that status uses for a server that is not ready.
            /// </summary>
            public int FailureExitCode { get; set; } = 2;
        }

        /// <summary>
        /// 启动共享服务的核心方法。
        ///
        /// 优先使用 Shell.Application（桌面壳）启动，脱离 CLI 进程；
        /// 失败时回退到 Process.Start 并标注兼容性路径。
        /// </summary>
        /// <param name="exePath">服务可执行文件完整路径。</param>
        /// <param name="arguments">启动参数字符串。</param>
        /// <param name="process">如果 Process.Start 回退成功，返回服务进程实例。</param>
        /// <returns>启动是否成功发起（不等同于进程已就绪）。</returns>
        static bool TryStartSharedService(string exePath,string arguments,out Process process)
        {
            Exception shellError;
            string launchMode;
            return TryStartSharedService(exePath,arguments,out process,out shellError,out launchMode);
        }

        /// <summary>
        /// 启动共享服务（内部版本）。经 Shell.Application 成功发起时 process 为 null，
        /// launchMode 区分实际启动路径。
        /// </summary>
        internal static bool TryStartSharedService(
            string exePath, string arguments,
            out Process process, out Exception error, out string launchMode) {
            process = null;
            error = null;
            launchMode = null;
            Exception shellError = null;
            string workingDirectory = Path.GetDirectoryName(exePath);
            object shell = null;
            try {
                // Late-binds Shell.Application. If the ProgID is not registered, shellType is null
                // and control falls through to Process.Start with no shell error recorded.
                Type shellType = Type.GetTypeFromProgID("Shell.Application");
                if(shellType != null) {
                    shell = Activator.CreateInstance(shellType);
                    // ShellExecute arguments are the file, the arguments, the directory, an empty
                    // verb and show flag 0, which hides the window.
                    shellType.InvokeMember("ShellExecute",BindingFlags.InvokeMethod,null,shell,
                        new object[] {exePath,arguments,workingDirectory,"",0});
                    // Success means only that ShellExecute returned. No process handle comes back,
                    // so process stays null.
                    launchMode = "desktop-shell";
                    return true;
                }
            } catch(Exception ex) { shellError = ex; }
            finally {
                // Releases the COM object on every outcome, the early return included.
                if(shell != null && Marshal.IsComObject(shell)) {
                    try { Marshal.FinalReleaseComObject(shell); } catch { }
                }
            }
            try {
                var startInfo = new ProcessStartInfo {
                    FileName=exePath,
                    Arguments=arguments,
                    WorkingDirectory=workingDirectory,
                    UseShellExecute=true,
                    WindowStyle=ProcessWindowStyle.Hidden
                };
                process = Process.Start(startInfo);
                launchMode = "process-start-fallback";
                if(process == null) error = new InvalidOperationException("Process.Start 未返回服务进程。");
                return process != null;
            } catch(Exception ex) {
                // When both paths fail, both exceptions are aggregated. If the shell path was
                // merely unavailable, only the fallback exception is reported.
                error = shellError == null ? (Exception)ex
                    : new AggregateException("桌面 Shell 和兼容启动路径均失败。",ex,shellError);
                return false;
            }
        }

        static EnsureResult Restart(int port,int timeoutMs)
        {
            // 串行化共享服务生命周期。
            using(var runtime=new WindowsServiceRestartRuntime()) {
                // The lock wait is clamped to 1..10000 ms, and the lock is held across the
                // shutdown wait and the relaunch.
                using(runtime.AcquireLifecycleLock(Math.Max(1,Math.Min(timeoutMs,10000)))) {
                    return RestartWhileLocked(port,timeoutMs);
                }
            }
        }

        static EnsureResult RestartWhileLocked(int port,int timeoutMs)
        {
            // With no health response there is nothing to stop, so control goes straight to
            // EnsureRunning.
            JObject health=QueryHealth(1500);
            if(health!=null)
            {
                // Captures the process id before the shutdown so that the actual process exit can
                // be awaited after the pipe goes silent.
                int serverPid=health.Value<int?>("serverPid") ?? 0;
                int? currentPort=health.Value<int?>("mcpPort");
                if(currentPort.HasValue && currentPort.Value!=port)
                    return new EnsureResult{Success=false,Message=$"已有服务使用 MCP 端口 {currentPort.Value}，当前请求端口为 {port}；不会停止或接管该实例",Health=health};
                // 是否闲置由服务端判定；CLI 侧不强制结束进程。
                JObject shutdown=SendControl(new JObject{["type"]="shutdown_if_idle"},2500);
                if(shutdown==null) return new EnsureResult{Success=false,Message="服务未响应受控重启请求",Health=health};
                if(!(shutdown.Value<bool?>("ok")??false))
                    return new EnsureResult{Success=false,Message=shutdown.Value<string>("message")??"服务正忙，拒绝重启",Health=health};
                // One deadline of at least 3000 ms covers both waits: first for the pipe to stop
                // answering, then for the process to end.
                DateTime deadline=DateTime.UtcNow.AddMilliseconds(Math.Max(3000,timeoutMs));
                while(DateTime.UtcNow<deadline && QueryHealth(350)!=null) Thread.Sleep(150);
                if(QueryHealth(350)!=null)
                    return new EnsureResult{Success=false,Message="服务未在限定时间内正常退出"};
                while(serverPid>0 && DateTime.UtcNow<deadline && IsProcessRunning(serverPid)) Thread.Sleep(100);
                if(serverPid>0 && IsProcessRunning(serverPid))
                    return new EnsureResult{Success=false,Message="服务控制接口已退出，但进程未在限定时间内正常结束"};
            }
            return EnsureRunning(port,timeoutMs);
        }

        static bool IsProcessRunning(int processId)
        {
            if(processId<=0) return false;
            // GetProcessById throws for an unknown id, and that case counts as not running.
            try { using(Process process=Process.GetProcessById(processId)) return !process.HasExited; }
            catch { return false; }
        }

        /// <summary>
        /// Requires ok, controlPipeReady and mcpReady all to be true. A missing mcpPort is accepted
        /// as matching the requested port.
        /// </summary>
        internal static bool IsHealthyForPort(JObject health,int port)
        {
            if(health==null) return false;
            if(!(health.Value<bool?>("ok") ?? false)) return false;
            if(!(health.Value<bool?>("controlPipeReady") ?? false)) return false;
            if(!(health.Value<bool?>("mcpReady") ?? false)) return false;
            return (health.Value<int?>("mcpPort") ?? port)==port;
        }
        static string BuildUnhealthyMessage(JObject health,int port)
        {
            int? currentPort=health.Value<int?>("mcpPort");
            if(currentPort.HasValue && currentPort.Value!=port)
                return $"已有服务使用 MCP 端口 {currentPort.Value}，当前请求端口为 {port}；不会接管该实例";
            return "服务存在但未完全就绪；请执行 selrizo-cli service restart";
        }
        internal static string ResolveServerExePath() {
            // The copy next to the CLI assembly wins. After that come the recorded directory under
            // ".selrizo", then under "SELRIZO". Read errors make the result null.
            string installed=Path.Combine(Path.GetDirectoryName(typeof(ServiceCommand).Assembly.Location) ?? "","selrizo-server.exe");
            if(File.Exists(installed)) return Path.GetFullPath(installed);
            try {
                string marker=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),".selrizo","vbe_addin_directory.txt");
                if(!File.Exists(marker)) marker=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"SELRIZO","vbe_addin_directory.txt");
                if(File.Exists(marker)) {
                    // The marker file's trimmed UTF-8 text is taken as a directory that should
                    // contain selrizo-server.exe.
                    string recorded=Path.Combine(File.ReadAllText(marker,Encoding.UTF8).Trim(),"selrizo-server.exe");
                    if(File.Exists(recorded)) return Path.GetFullPath(recorded);
                }
            } catch { }
            return null;
        }
        static JObject QueryHealth(int timeoutMs) { return SendControl(new JObject{["type"]="health"},timeoutMs); }
        internal static JObject QueryHealth(int timeoutMs,out Exception error){return SendControl(new JObject{["type"]="health"},timeoutMs,out error);}        


        static JObject SendControl(JObject request,int timeoutMs)
        {
            Exception ignored;
            return SendControl(request,timeoutMs,out ignored);
        }

        /// <summary>
        /// Each message is framed as a 4-byte BitConverter length in machine byte order, followed
        /// by UTF-8 JSON. The call adds a fresh requestId to the caller's object. Any failure
        /// returns null and sets error.
        /// </summary>
        static JObject SendControl(JObject request,int timeoutMs,out Exception error)
        {
            error=null;
            try {
                request["requestId"]=Guid.NewGuid().ToString("N");
                byte[] requestBytes=Encoding.UTF8.GetBytes(request.ToString(Formatting.None));
                using(var pipe=new NamedPipeClientStream(".",ControlPipeName,PipeDirection.InOut,PipeOptions.Asynchronous)) {
                    using(var timeout=new CancellationTokenSource(timeoutMs))
                    using(timeout.Token.Register(()=>{try{pipe.Dispose();}catch{}})) {
                        pipe.Connect(timeoutMs);
                        // Pipe streams may reject timeout properties, so the setter failure is
                        // ignored and the cancellation above still applies.
                        try { pipe.ReadTimeout=timeoutMs; pipe.WriteTimeout=timeoutMs; } catch { }
                        byte[] header=BitConverter.GetBytes(requestBytes.Length);
                        pipe.Write(header,0,header.Length); pipe.Write(requestBytes,0,requestBytes.Length); pipe.Flush();
                        byte[] responseHeader=ReadExact(pipe,4);
                        if(responseHeader==null) throw new IOException("控制管道在响应头完成前关闭。");
                        int length=BitConverter.ToInt32(responseHeader,0);
                        // Rejects zero, negative and any length above 1 MiB (1048576 bytes) before
                        // allocating the body buffer.
                        if(length<=0 || length>1048576) throw new IOException("控制管道返回无效响应长度。");
                        byte[] body=ReadExact(pipe,length);
                        if(body==null) throw new IOException("控制管道在响应体完成前关闭。");
                        return JObject.Parse(Encoding.UTF8.GetString(body));
                    }
                }
            } catch(Exception ex) { error=ex; return null; }
        }
        /// <summary>
        /// Loops until count bytes arrive, because one Read can return fewer. It returns null if
        /// the stream ends early.
        /// </summary>
        static byte[] ReadExact(Stream stream,int count)
        {
            byte[] buffer=new byte[count]; int offset=0;
            while(offset<count) { int read=stream.Read(buffer,offset,count-offset); if(read<=0) return null; offset+=read; }
            return buffer;
        }
        static int Emit(bool success,string message,JObject health,int exitCode,bool started=false)
        {
            return EmitObject(new JObject{["success"]=success,["message"]=message,["started"]=started,["health"]=health},exitCode);
        }
        static int EmitObject(JObject output,int exitCode)
        {
            Console.WriteLine(output.ToString(Formatting.Indented));
            // Writes the same indented JSON as UTF-8 without a BOM, creating the directory first.
            // A write failure here propagates out of Run.
            if(!string.IsNullOrWhiteSpace(outputPath)) { var path=Path.GetFullPath(outputPath); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path,output.ToString(Formatting.Indented),new UTF8Encoding(false)); }
            return exitCode;
        }
        static bool EqualsArg(string a,string b){return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);}    
    }
}

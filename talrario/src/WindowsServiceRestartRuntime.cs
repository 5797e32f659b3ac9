/*
 * Implements the restart runtime on Windows: it records the CLI's own account SID and session,
 * finds processes by name, and reads each one's image path, creation time, owner SID and session
 * through native process handles. A session-local named mutex serialises service management
 * between CLI instances. Before a kill, the target is reopened with terminate rights and its
 * identity is compared against an earlier snapshot, so a reused PID is not ended. Starting
 * delegates to ServiceCommand and keeps the resulting Process so its exit code can be polled;
 * Dispose releases it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json.Linq;

namespace talrario
{
    sealed class WindowsServiceRestartRuntime : IForceServiceRuntime
    {
        /// <summary>
        /// Started at construction, so ElapsedMilliseconds counts from when this runtime was
        /// created.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Set by Start through an out argument and null before that; Dispose releases it.
        /// </summary>
        Process startedProcess;

        internal WindowsServiceRestartRuntime()
        {
            // A token without a user SID aborts construction, because no owner can be recorded.
            using (var identity = WindowsIdentity.GetCurrent())
            {
                var sid = identity.User?.Value;
                if (sid == null) throw new InvalidOperationException("无法确认当前 CLI 账户 SID。");
                OwnerSid = sid;
            }
            using (var process = Process.GetCurrentProcess()) SessionId = process.SessionId;
        }

        public string OwnerSid { get; }
        public int SessionId { get; }
        public long ElapsedMilliseconds => clock.ElapsedMilliseconds;
        public string LaunchMode { get; private set; }

        /// <summary>
        /// Resolves the service path and verifies it. An explicit --server-exe must be rooted; a
        /// resolved default need not be. The file name must be selrizo-server.exe in any letter
        /// case.
        /// </summary>
        public string ResolveAndValidateExecutable(string requestedPath)
        {
            // Only null falls back to the default location; an empty or blank string is not
            // replaced and is rejected by the check below.
            string path = requestedPath ?? ServiceCommand.ResolveServerExePath();
            if (string.IsNullOrWhiteSpace(path)) throw new ServiceRestartFailure("SERVICE_EXE_NOT_FOUND", "未找到 selrizo-server.exe；请将 CLI 与服务放在同一安装目录，或指定 --server-exe 完整路径。");
            // Only an explicit path must be rooted; a relative default path is expanded against
            // the current directory by GetFullPath.
            if (requestedPath != null && !Path.IsPathRooted(requestedPath)) throw new ServiceRestartFailure("SERVICE_EXE_INVALID_PATH", "--server-exe 必须为完整路径。");
            path = Path.GetFullPath(path);
            // Only the final file name is compared, ignoring case: D:\svc\Selrizo-Server.EXE
            // passes, while D:\svc\excel.exe fails.
            if (!string.Equals(Path.GetFileName(path), "selrizo-server.exe", StringComparison.OrdinalIgnoreCase))
                throw new ServiceRestartFailure("SERVICE_EXE_INVALID_PATH", "仅支持指定 selrizo-server.exe，不能指定 Office 或其他程序。");
            try
            {
                // Read, write and delete sharing let the open succeed while a running service
                // holds the file. A zero-length file raises a plain IOException, which is not
                // converted to a ServiceRestartFailure, nor are access errors.
                using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    if (stream.Length == 0) throw new IOException("服务程序文件为空。");
            }
            catch (FileNotFoundException ex) { throw new ServiceRestartFailure("SERVICE_EXE_NOT_FOUND", "服务程序文件不存在：" + path, ex); }
            catch (DirectoryNotFoundException ex) { throw new ServiceRestartFailure("SERVICE_EXE_NOT_FOUND", "服务程序目录不存在：" + path, ex); }
            return path;
        }

        public IDisposable AcquireLifecycleLock(int timeoutMs) => new LifecycleLock(timeoutMs);
        public JObject QueryHealth(int timeoutMs, out Exception error) => ServiceCommand.QueryHealth(timeoutMs, out error);
        public System.Collections.Generic.IList<ServiceProcessIdentity> FindServiceProcesses() => FindProcesses("selrizo-server");
        /// <summary>
        /// Matches under both names are merged into one list.
        /// </summary>
        public System.Collections.Generic.IList<ServiceProcessIdentity> FindSpreadsheetProcesses() => FindProcesses("et", "excel");
        public bool HasVisibleHostWindow(int pid) => SpreadsheetWindowProbe.HasVisibleHostWindow(pid);

        /// <summary>
        /// Names are given without extension. Each candidate is reopened natively by PID and
        /// skipped if it vanished or has exited. Any other open or query failure propagates and
        /// ends the whole scan. The Process objects serve only for their IDs and are all disposed,
        /// even when inspection throws.
        /// </summary>
        System.Collections.Generic.IList<ServiceProcessIdentity> FindProcesses(params string[] names)
        {
            var list = new System.Collections.Generic.List<ServiceProcessIdentity>();
            foreach (var name in names)
            {
                var candidates = Process.GetProcessesByName(name);
                try
                {
                    foreach (var candidate in candidates)
                    {
                        var identity = InspectProcess(candidate.Id);
                        if (identity != null) list.Add(identity);
                    }
                }
                finally { foreach (var candidate in candidates) candidate.Dispose(); }
            }
            return list;
        }

        public ServiceProcessIdentity InspectProcess(int pid)
        {
            // Opened without terminate rights; the result is null when the PID no longer exists or
            // the process has already exited.
            using (var handle = NativeServiceProcess.Open(pid, false))
                return handle == null || handle.HasExited ? null : handle.Identity();
        }

        public IRestartServiceProcess OpenVerifiedProcess(ServiceProcessIdentity expected)
        {
            // Terminate access is requested here, so a refused right surfaces as a Win32Exception
            // before any identity comparison.
            var process = NativeServiceProcess.Open(expected.Pid, true);
            if (process == null) return null;
            try
            {
                if (process.HasExited) { process.Dispose(); return null; }
                var actual = process.Identity();
                // All four fields must match the snapshot. A new process that reuses the PID has a
                // different creation time, so the kill is refused instead.
                if (actual.StartTimeUtcTicks != expected.StartTimeUtcTicks ||
                    actual.OwnerSid != expected.OwnerSid || actual.SessionId != expected.SessionId ||
                    !ForceServiceRestart.SamePath(actual.ExecutablePath, expected.ExecutablePath))
                    throw new ServiceRestartFailure("SERVICE_TARGET_CHANGED", "结束进程前目标身份发生变化，可能 PID 已复用；未结束该进程。");
                return process;
            }
            catch { process.Dispose(); throw; }
        }

        public void Start(string executablePath, int port)
        {
            string mode;
            Exception error;
            // The argument string is "--mcp-port 8123" for port 8123. A failure is classified as
            // access denied when ForceServiceRestart.AccessDenied recognises the error, and as a
            // general start failure otherwise.
            if (!ServiceCommand.TryStartSharedService(executablePath, "--mcp-port " + port.ToString(), out startedProcess, out error, out mode))
                throw new ServiceRestartFailure(ForceServiceRestart.AccessDenied(error) ? "SERVICE_START_ACCESS_DENIED" : "SERVICE_START_FAILED", "无法启动新服务进程。", error);
            // LaunchMode changes only after a successful start.
            LaunchMode = mode;
        }

        public int? StartedProcessExitCode()
        {
            if (startedProcess == null) return null;
            // Refresh drops cached state so HasExited and ExitCode describe the process now; the
            // result is null when nothing was started or it is still running.
            startedProcess.Refresh();
            return startedProcess.HasExited ? startedProcess.ExitCode : (int?)null;
        }

        public void Delay(int milliseconds) { Thread.Sleep(milliseconds); }
        public void Dispose() { startedProcess?.Dispose(); }

        sealed class LifecycleLock : IDisposable
        {
            readonly Mutex mutex;
            internal LifecycleLock(int timeoutMs)
            {
                // The Local\ prefix scopes the mutex to the current logon session, so CLIs in
                // other sessions do not contend for it.
                mutex = new Mutex(false, "Local\\SELRIZO-CLI-Service-Start");
                try
                {
                    bool entered;
                    try { entered = mutex.WaitOne(timeoutMs); }
                    catch (AbandonedMutexException) { entered = true; }
                    if (!entered) throw new ServiceRestartFailure("SERVICE_RESTART_LOCK_TIMEOUT", "另一个 CLI 正在管理服务，等待锁超时；未结束任何进程。");
                }
                catch { mutex.Dispose(); throw; }
            }
            /// <summary>
            /// The finally disposes the mutex handle even when releasing it throws.
            /// </summary>
            public void Dispose() { try { mutex.ReleaseMutex(); } finally { mutex.Dispose(); } }
        }

        sealed class NativeServiceProcess : IRestartServiceProcess
        {
            /// <summary>
            /// These rights are combined in Open: limited query for identity, synchronize for
            /// waiting, and terminate only when a kill is intended.
            /// </summary>
            const uint QueryLimitedInformation = 0x1000;
            const uint Synchronize = 0x00100000;
            const uint Terminate = 1;
            readonly SafeProcessHandle handle;
            readonly int pid;

            [DllImport("kernel32.dll", SetLastError = true)] static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(SafeProcessHandle handle, int flags, StringBuilder path, ref int size);
            [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetProcessTimes(SafeProcessHandle handle, out long creation, out long exit, out long kernel, out long user);
            [DllImport("kernel32.dll", SetLastError = true)] static extern bool ProcessIdToSessionId(uint pid, out uint session);
            [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out IntPtr token);
            [DllImport("kernel32.dll", SetLastError = true)] static extern bool TerminateProcess(SafeProcessHandle process, uint code);
            [DllImport("kernel32.dll", SetLastError = true)] static extern uint WaitForSingleObject(SafeProcessHandle handle, uint timeout);
            [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

            NativeServiceProcess(int pid, SafeProcessHandle handle) { this.pid = pid; this.handle = handle; }

            internal static NativeServiceProcess Open(int pid, bool terminate)
            {
                var handle = OpenProcess(QueryLimitedInformation | Synchronize | (terminate ? Terminate : 0), false, pid);
                if (!handle.IsInvalid) return new NativeServiceProcess(pid, handle);
                var error = Marshal.GetLastWin32Error();
                handle.Dispose();
                // Error 87 is treated as the PID not existing and yields null; every other
                // failure, such as access denied, throws with the PID.
                if (error == 87) return null;
                throw new Win32Exception(error, "无法" + (terminate ? "取得结束权限" : "读取进程身份") + "，PID=" + pid);
            }

            internal ServiceProcessIdentity Identity()
            {
                // Capacity covers extended-length paths; size goes in as the buffer capacity and
                // comes back as the written length.
                var path = new StringBuilder(32768);
                var size = path.Capacity;
                if (!QueryFullProcessImageName(handle, 0, path, ref size)) throw new Win32Exception(Marshal.GetLastWin32Error());
                long creation, exit, kernel, user;
                // Only the creation time is kept, converted from FILETIME to UTC ticks for the
                // start-time comparison.
                if (!GetProcessTimes(handle, out creation, out exit, out kernel, out user)) throw new Win32Exception(Marshal.GetLastWin32Error());
                uint session;
                if (!ProcessIdToSessionId((uint)pid, out session)) throw new Win32Exception(Marshal.GetLastWin32Error());
                IntPtr token;
                // Mask 8 asks for query access to the token, which is enough to read its user SID;
                // the raw token is closed in the finally.
                if (!OpenProcessToken(handle, 8, out token)) throw new Win32Exception(Marshal.GetLastWin32Error());
                string sid;
                try { using (var identity = new WindowsIdentity(token)) sid = identity.User?.Value; }
                finally { CloseHandle(token); }
                if (string.IsNullOrWhiteSpace(sid)) throw new InvalidOperationException("无法确认服务账户，PID=" + pid);
                return new ServiceProcessIdentity
                {
                    Pid = pid, SessionId = (int)session, OwnerSid = sid,
                    ExecutablePath = Path.GetFullPath(path.ToString()), StartTimeUtcTicks = DateTime.FromFileTimeUtc(creation).Ticks
                };
            }

            /// <summary>
            /// A zero-timeout wait reports true once the process object is signalled.
            /// </summary>
            public bool HasExited => WaitForExit(0);
            /// <summary>
            /// The terminated process gets exit code 1; termination may still be in progress on
            /// return, which WaitForExit observes.
            /// </summary>
            public void Kill() { if (!TerminateProcess(handle, 1)) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法结束旧服务，PID=" + pid); }
            public bool WaitForExit(int timeoutMs)
            {
                // The unchecked cast turns -1 into the infinite wait value. A result of 0 means
                // exited and 258 means the timeout elapsed; any other result throws with the last
                // error.
                var result = WaitForSingleObject(handle, unchecked((uint)timeoutMs));
                if (result == 0) return true;
                if (result == 258) return false;
                throw new Win32Exception(Marshal.GetLastWin32Error(), "等待服务退出失败，PID=" + pid);
            }
            public void Dispose() { handle.Dispose(); }
        }
    }
}

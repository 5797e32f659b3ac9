using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SELRIZO.HostRecovery
{
    /// <summary>
    /// The host record &lt;workspace&gt;/.selrizo-host-session.json: which Office/WPS process holds
    /// the workspace's HostFile. The add-in's ProcessIdentity keeps the same facts under its own
    /// keys; the CLI reads and writes them under these plain names.
    /// </summary>
    internal static class HostRecoverySession
    {
        private const string FileName = ".selrizo-host-session.json";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int size);

        /// <summary>"office" for Microsoft Office hosts, "wps" for WPS hosts; any other program throws.</summary>
        private static string ClassifyHost(string executablePath)
        {
            switch (Path.GetFileName(executablePath ?? "").ToLowerInvariant())
            {
                case "excel.exe": case "winword.exe": case "powerpnt.exe": case "msaccess.exe": return "office";
                case "wps.exe": case "et.exe": case "wpp.exe": return "wps";
                default: throw new InvalidOperationException("不是受支持的 Office/WPS 宿主程序：" + executablePath);
            }
        }

        internal static string ExecutablePath(Process process)
        {
            var buffer = new StringBuilder(32768);
            int size = buffer.Capacity;
            if (!QueryFullProcessImageName(process.Handle, 0, buffer, ref size)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return Path.GetFullPath(buffer.ToString());
        }

        internal static bool SamePath(string left, string right)
        {
            return !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right)
                && string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>One name per workspace, whatever the case or a trailing separator.</summary>
        internal static string MutexName(string workspace)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(workspace).TrimEnd('\\', '/').ToUpperInvariant()));
                return "Local\\SELRIZO-HostRestart-" + BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        /// <summary>A fresh, unconsumed record for a live host process.</summary>
        internal static JObject CaptureProcess(Process process, string workspace, string file)
        {
            string executable = ExecutablePath(process);
            var record = new JObject
            {
                ["version"] = 1,
                ["workspacePath"] = Path.GetFullPath(workspace),
                ["hostFilePath"] = Path.GetFullPath(file),
                ["hostExecutable"] = executable,
                ["hostSuite"] = ClassifyHost(executable),
                ["hostProcessId"] = process.Id,
                ["hostProcessStartUtcTicks"] = process.StartTime.ToUniversalTime().Ticks,
                ["capturedAtUtc"] = DateTime.UtcNow.ToString("o"),
                ["consumed"] = false
            };
            if ((string)record["hostSuite"] == "wps") record["hostMainProcess"] = FindWpsMainProcess(process);
            return record;
        }

        /// <summary>
        /// The WPS main process (wps.exe in the same folder, started no later) that launched this
        /// host, or null when the host was not started by one.
        /// </summary>
        internal static JObject FindWpsMainProcess(Process process)
        {
            string executable = ExecutablePath(process);
            int parentId = 0;
            using (var searcher = new ManagementObjectSearcher("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = " + process.Id))
            {
                searcher.Options.Timeout = TimeSpan.FromSeconds(3);
                using (var results = searcher.Get())
                    foreach (ManagementObject item in results) using (item) parentId = Convert.ToInt32(item["ParentProcessId"]);
            }
            if (parentId <= 0 || parentId == process.Id) return null;
            Process parent;
            try { parent = Process.GetProcessById(parentId); }
            catch (ArgumentException) { return null; }
            using (parent)
            {
                string parentExecutable = ExecutablePath(parent);
                if (!string.Equals(Path.GetFileName(parentExecutable), "wps.exe", StringComparison.OrdinalIgnoreCase)
                    || !SamePath(Path.GetDirectoryName(parentExecutable), Path.GetDirectoryName(executable))
                    || parent.StartTime.ToUniversalTime() > process.StartTime.ToUniversalTime())
                    return null;
                return new JObject
                {
                    ["hostExecutable"] = parentExecutable,
                    ["hostProcessId"] = parentId,
                    ["hostProcessStartUtcTicks"] = parent.StartTime.ToUniversalTime().Ticks
                };
            }
        }

        /// <summary>
        /// Throws unless the record is version 1, names this workspace and file, holds a plausible
        /// host identity and a consistent WPS main-process entry. A consumed record is refused
        /// unless allowConsumed is set.
        /// </summary>
        internal static void ValidateRecord(JObject record, string workspace, string file, bool allowConsumed)
        {
            if ((int?)record["version"] != 1 || !SamePath((string)record["workspacePath"], workspace) || !SamePath((string)record["hostFilePath"], file))
                throw new InvalidOperationException("宿主记录与当前工作区或 HostFile 不一致；请重新连接工程后再试。");
            string executable = (string)record["hostExecutable"];
            int? pid = (int?)record["hostProcessId"];
            long? ticks = (long?)record["hostProcessStartUtcTicks"];
            if (string.IsNullOrWhiteSpace(executable) || !Path.IsPathRooted(executable)
                || !string.Equals(ClassifyHost(executable), (string)record["hostSuite"], StringComparison.OrdinalIgnoreCase)
                || !(pid > 0) || !(ticks > 0))
                throw new InvalidOperationException("宿主记录中的进程身份不完整或不可靠。");
            if (!allowConsumed && (bool?)record["consumed"] == true)
                throw new InvalidOperationException("宿主记录已用于一次重启，不能再次强杀；请使用 --resume 或 --reopen。");
            var main = record["hostMainProcess"] as JObject;
            if (main == null) return;
            string mainExecutable = (string)main["hostExecutable"];
            int? mainPid = (int?)main["hostProcessId"];
            long? mainTicks = (long?)main["hostProcessStartUtcTicks"];
            if ((string)record["hostSuite"] == "wps"
                && string.Equals(Path.GetFileName(mainExecutable ?? ""), "wps.exe", StringComparison.OrdinalIgnoreCase)
                && SamePath(Path.GetDirectoryName(mainExecutable), Path.GetDirectoryName(executable))
                && mainPid > 0 && mainTicks > 0 && mainPid != pid)
                return;
            throw new InvalidOperationException("宿主记录中的 WPS 主进程信息不一致。");
        }

        /// <summary>Writes through a temporary file, so a reader never sees half a record.</summary>
        internal static void Write(string workspace, JObject record)
        {
            string target = Path.Combine(workspace, FileName);
            string temp = Path.Combine(workspace, FileName + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temp, record.ToString(Formatting.Indented), new UTF8Encoding(false));
                if (File.Exists(target)) File.Replace(temp, target, null);
                else File.Move(temp, target);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}

/*
 * Saves an open Excel or WPS spreadsheet workbook by relaunching the current executable as a
 * hidden child process and reading one JSON outcome from its standard output. Attempt passes the
 * request, with the target path added, as Base64 JSON on the command line. In the child, Run
 * confirms the host process is still the recorded one and is excel.exe or et.exe, then calls
 * SaveTarget. SaveTarget searches for the host's COM application, and TrySave accepts only one
 * whose window belongs to that process and has the workbook open.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELRIZO.HostRecovery;
namespace talrario
{
    /// <summary>保存 Excel 或 WPS 表格目标工作簿的隐藏辅助器。</summary>
    internal static class RestartSaveWorker
    {
        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable table);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        /// <summary>尝试通过隐藏辅助进程使用宿主公开 COM 接口保存目标工作簿。</summary>
        internal static JObject Attempt(JObject record, string file, int timeoutMs)
        {
            // Cloning keeps the caller's record unchanged when hostFilePath is added.
            var copy = (JObject)record.DeepClone();
            copy["hostFilePath"] = file;
            // Base64 of compact JSON makes the request a single argument with no spaces or quotes.
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(copy.ToString(Formatting.None)));
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo { FileName = Assembly.GetExecutingAssembly().Location, Arguments = "__restart-save-worker " + encoded, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
                    var output = new StringBuilder();
                    // Output events arrive on another thread, so appends and the final read share
                    // this lock; a null Data marks end of stream.
                    process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                    // Standard error is drained and discarded so the child cannot stall on a full
                    // pipe.
                    process.ErrorDataReceived += (_, e) => { };
                    process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                    // On timeout the child is killed, and any kill error is ignored.
                    if (!process.WaitForExit(timeoutMs)) { try { process.Kill(); process.WaitForExit(2000); } catch { } return Outcome(false, "timeout", "保存超时，结果未知；按静默策略继续强制退出，未保存修改可能丢失。"); }
                    // The untimed wait lets asynchronous output finish flushing. Output that is
                    // not valid JSON makes Parse throw, which the catch reports as "failed".
                    process.WaitForExit(); lock (output) return JObject.Parse(output.ToString());
                }
            }
            catch (Exception ex) { return Outcome(false, "failed", "保存辅助进程失败: " + ex.Message); }
        }

        internal static int Run(string encoded)
        {
            JObject outcome;
            // A reused PID is rejected because its start time or executable path differs from the
            // record. Any failure here becomes a "failed" outcome.
            try { var request = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(encoded))); using (var process = Process.GetProcessById((int)request["hostProcessId"])) { var st = process.StartTime; if (st.ToUniversalTime().Ticks != (long)request["hostProcessStartUtcTicks"] || !HostRecoverySession.SamePath(HostRecoverySession.ExecutablePath(process), (string)request["hostExecutable"])) throw new InvalidOperationException("保存目标进程身份已改变。"); } var executableName = System.IO.Path.GetFileName((string)request["hostExecutable"]); if (!"excel.exe".Equals(executableName, StringComparison.OrdinalIgnoreCase) && !"et.exe".Equals(executableName, StringComparison.OrdinalIgnoreCase)) throw new NotSupportedException("当前静默保存辅助器仅支持 Excel/WPS 表格，未尝试其他宿主保存。"); outcome = SaveTarget(request); }
            catch (Exception ex) { outcome = Outcome(false, "failed", ex.GetBaseException().Message); }
            // This single line is what Attempt parses; the exit code is 0 only when saved is true.
            Console.WriteLine(outcome.ToString(Formatting.None)); return outcome["saved"].Value<bool>() ? 0 : 1;
        }

        private static JObject SaveTarget(JObject request)
        {
            // A ProgID with no running instance throws COMException and is skipped. A null result
            // means the app did not match, so the search continues.
            foreach (var progId in new[] { "ket.Application", "et.Application", "Excel.Application" }) { object candidate; try { candidate = Marshal.GetActiveObject(progId); } catch (COMException) { continue; } var result = TrySave(candidate, request); if (result != null) return result; }
            IRunningObjectTable table; GetRunningObjectTable(0, out table); IEnumMoniker enumerator; table.EnumRunning(out enumerator); var monikers = new IMoniker[1];
            // Running object table entries are usually documents. Their Application property gives
            // the app, and entries without one are skipped.
            while (enumerator.Next(1, monikers, IntPtr.Zero) == 0) { object candidate; try { table.GetObject(monikers[0], out candidate); } catch (COMException) { continue; } object app; try { app = ((dynamic)candidate).Application; } catch { continue; } var result = TrySave(app, request); if (result != null) return result; }
            return Outcome(false, "not_found", "未找到 PID 和文件路径同时匹配的宿主 COM 对象。");
        }

        private static JObject TrySave(object candidate, JObject request)
        {
            dynamic app = candidate;
            // A window owned by another PID, or any COM error, yields null so the caller tries the
            // next candidate.
            try { uint pid; GetWindowThreadProcessId(new IntPtr(Convert.ToInt64(app.Hwnd)), out pid); if (pid != (int)request["hostProcessId"]) return null; } catch { return null; }
            // Success needs Saved to be true and FullName to still match. A save that ends under
            // another path is reported as failed.
            foreach (dynamic workbook in app.Workbooks) { if (HostRecoverySession.SamePath(Convert.ToString(workbook.FullName), (string)request["hostFilePath"])) { if (Convert.ToBoolean(workbook.ReadOnly)) return Outcome(false, "read_only", "目标工作簿为只读。"); workbook.Save(); if (Convert.ToBoolean(workbook.Saved) && HostRecoverySession.SamePath(Convert.ToString(workbook.FullName), (string)request["hostFilePath"])) return Outcome(true, "saved", "目标工作簿已完成保存。"); return Outcome(false, "failed", "保存未完成、被取消或文件路径改变。"); } }
            // No matching workbook in this app, so the search continues.
            return null;
        }

        internal static JObject Outcome(bool saved, string status, string message) => new JObject { ["attempted"] = true, ["saved"] = saved, ["status"] = status, ["message"] = message };
    }
}

using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Vbe.Interop;
using Extensibility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Windows.Automation;
using Fleck;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        // 返回 {0:成功, 1:失败, 2:文件被占用}
        private InstallResult2 DeployAddin(string targetPath, string sourcePath, out bool wasOpen)
        {
            // Always reset so every early return reports the workbook as not open; callers read
            // this even on failure.
            wasOpen = false;
            if (string.IsNullOrEmpty(targetPath) || string.IsNullOrEmpty(sourcePath)) { return InstallResult2.Failed; }
            if (!File.Exists(sourcePath)) { return InstallResult2.Failed; }
            // Kept outside the inner try so the reopen step can reuse the host found before the
            // copy.
            dynamic vbeObj = null;
            dynamic openWorkbook = null;
            try
            {
                // Any failure finding the host or workbook is treated as "not open" and the copy
                // still goes ahead.
                try
                {
                    vbeObj = FindRunningHost();
                    if (vbeObj != null)
                    {
                        openWorkbook = FindWorkbook(vbeObj, targetPath);
                    }
                }
                catch { }
                if (openWorkbook != null)
                {
                    wasOpen = true;
                    // The watchdog is paused only when a workbook is closed, so every later exit
                    // with wasOpen set must restart it.
                    StopWatchdog();
                    try
                    {
                        openWorkbook.Close();
                        try { Marshal.FinalReleaseComObject(openWorkbook); } catch { }
                        openWorkbook = null;
                        // Gives the host time to release its file handle before the overwrite;
                        // slow mode waits 400 ms instead of 150 ms.
                        Thread.Sleep(PlatformInfo.IsSlowEnvironment() ? 400 : 150);
                        System.Windows.Forms.Application.DoEvents();
                        if (PlatformInfo.IsSlowEnvironment()) { ForceGarbageCollection(); }
                    }
                    catch (Exception) { StartWatchdog(); return InstallResult2.FileBusy; }
                }
                // 最后保存
                try { CopyFileWithRetry(sourcePath, targetPath, true, "SaveCopyAs"); ReleaseComObject(); }
                catch (IOException) { if (wasOpen) { StartWatchdog(); } return InstallResult2.FileBusy; }
                catch (Exception) { if (wasOpen) { StartWatchdog(); } return InstallResult2.Failed; }
                // The reopen is best effort: a failed reopen still returns Success because the
                // file copy already succeeded.
                if (wasOpen) { if (vbeObj == null) { try { vbeObj = FindRunningHost(); } catch { } } try { if (vbeObj != null) { vbeObj.Workbooks.Open(targetPath); } } catch (Exception) { } ReleaseComObject(); StartWatchdog(); }
                return InstallResult2.Success;
            }
            catch (Exception) { if (wasOpen) { StartWatchdog(); } return InstallResult2.Failed; }
        }

        // 获取宿主应用实例：优先 GetActiveObject 按进程匹配；否则按工程路径查找
        private dynamic FindRunningHost()
        {
            try
            {
                // 1) 从宿主窗口所属进程匹配正确的宿主实例
                uint hostProcessId;
                // The editor's main window identifies which Office process this add-in lives in.
                GetWindowThreadProcessId(new IntPtr(vbe.MainWindow.HWnd), out hostProcessId);
                // Zero means no owning process was found, so no instance can be matched.
                if (hostProcessId == 0) { return null; }
                foreach (var progId in new[] { "Excel.Application", "Word.Application", "PowerPoint.Application" })
                {
                    try
                    {
                        var app = Marshal.GetActiveObject(progId);
                        if (app == null) continue;
                        dynamic ao = app;
                        bool hasProject = !string.IsNullOrWhiteSpace(projectPath);
                        // A project match is tried before the window check, since GetActiveObject
                        // returns only one registered instance per ProgID.
                        if (hasProject && FindVbProject(ao, projectPath) != null)
                        {
                            return app;
                        }
                        // 备用：取窗口句柄并比较所属进程
                        try
                        {
                            int hwnd = 0;
                            // Some hosts expose Hwnd and others HWND, so both spellings are tried.
                            try { hwnd = (int)ao.Hwnd; } catch { }
                            if (hwnd == 0)
                            {
                                try { hwnd = (int)ao.HWND; } catch { }
                            }
                            if (hwnd != 0)
                            {
                                uint processId;
                                GetWindowThreadProcessId(new IntPtr(hwnd), out processId);
                                if (processId == hostProcessId) { return app; }
                            }
                        }
                        catch { }
                    }
                    catch { }
                }

                // 2) 兜底：按工程路径查找运行中的对象
                dynamic found = FindRunningObject(projectPath);
                if (found != null) { return found; }
            }
            catch { }
            return null;
        }
    }
}

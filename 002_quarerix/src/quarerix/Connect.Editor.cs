using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using quarerix.UserConfig;

namespace quarerix
{
    // Start AI programming (Connect.21): the steps around the editor launch that no first-commit
    // piece held.
    public partial class Connect
    {
        private const int EditorWindowWaitMs = 30000;

        /// <summary>The choice form's keep-on-top box: the project pin follows it at once.</summary>
        private void SetRunState(bool keepOnTop)
        {
            IsProjectPinned = keepOnTop;
            RefreshButton();
        }

        /// <summary>
        /// Drops what an earlier session holds for the project before the direction runs: the held
        /// UserForm layout, the queued messages and the file-operation sequence stamps.
        /// </summary>
        private void CleanupVbaProject(object workbook)
        {
            try
            {
                CleanupService.mvd();
            }
            catch
            {
            }
            ClearPending();
            lock (timestampLock)
            {
                fileTimestamps.Clear();
            }
        }

        /// <summary>The workspace's host record: this host process and the workbook it holds.</summary>
        private JObject BuildWorkbookInfo(object workbook, string workbookFilePath)
        {
            return ProcessIdentity.BuildCurrentProcessInfo(moduleManager.GetExportFolder(workbook), workbookFilePath);
        }

        /// <summary>
        /// Hands the exported workspace to the connected host, which then opens it itself (true);
        /// without a connected host the task is false at once and the editor is launched here.
        /// </summary>
        private Task<bool> StartWorkspaceExportAsync(string exportFolder)
        {
            BridgeClient host = Host;
            if (host == null || !host.IsConnected() || string.IsNullOrEmpty(projectPath))
            {
                return Task.FromResult(false);
            }
            string projectId = HostProjectPath ?? WebSocketBridge.ComputeHash(projectPath);
            bool overlayPin = IsOverlayPinEnabled();
            return Task.Run(() => host.SetActiveProject(projectPath, projectId, overlayPin, exportFolder));
        }

        /// <summary>True when the editor this add-in started for workspace still runs (no new one
        /// is needed); waits up to timeoutMs for it to take input.</summary>
        private bool TryReuseEditor(string editorPath, string workspace, int timeoutMs)
        {
            int processId;
            if (string.IsNullOrEmpty(workspace) || !ProcessIds.TryGetValue(NormalizePath(workspace), out processId))
            {
                return false;
            }
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    if (process.HasExited || !string.Equals(Path.GetFileName(process.MainModule?.FileName), Path.GetFileName(editorPath), StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    try { process.WaitForInputIdle(timeoutMs); } catch (InvalidOperationException) { }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Waits for the launched editor's window, then shows its pin state on the button.</summary>
        private void WaitForHostHandle()
        {
            if (WaitForEditorWindow(EditorWindowWaitMs))
            {
                UpdateWindowState();
            }
        }

        /// <summary>Pins the launched editor's window on top once it appears (the user's choice).</summary>
        private void RegisterHostCallbacks()
        {
            if (WaitForEditorWindow(EditorWindowWaitMs))
            {
                SetProjectTopMost(true, false);
            }
        }

        private bool WaitForEditorWindow(int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!isShuttingDown)
            {
                try
                {
                    TraeProjectWindowState state;
                    string error;
                    if (WindowInterop.TryGetWindowStateByTitle(GetProjectFileName(), FindCachedProcessId(), out state, out error) && state != null)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
                if (watch.ElapsedMilliseconds >= timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(500);
            }
            return false;
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using quarerix.UserConfig;

namespace quarerix
{
    // Start AI programming (Connect.StartAi.cs): the steps around the editor launch that no first-commit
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
                CleanupService.DropHeldLayout();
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

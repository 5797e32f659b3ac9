/*
 * Handles the SyncNow button for the active VBA project. It finds a source folder that contains a
 * marker file and passes that folder to an external handler through a vogen: URI. If the saved
 * folder does not qualify, it first checks the channel and starts the service, then asks the
 * module manager to prepare the folder. When the project's host document is the active document, a
 * pause message is sent for the project key before preparation and a resume message after it.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using Office = Microsoft.Office.Core;
using Extensibility;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// VBA SyncNow 按钮处理：定位当前工程的源码目录，必要时先准备该目录，再交由外部程序处理。
        /// </summary>
        private void HandleButtonClick(Office.CommandBarButton inCtrl, ref bool handled)
        {
            string message = null;
            try
            {
                // The module manager is created on the first click and reused on later clicks.
                if (moduleManager == null) { moduleManager = new VbaModuleManager(vbe); }

                dynamic activeVBProject = null;
                // Reading the active project can throw, and any failure is treated the same as
                // having no project selected.
                try { activeVBProject = vbe.ActiveVBProject; } catch { }
                if (activeVBProject == null) { MessageBox.Show("当前没有选中的 VBA 工程。", "VOGEN", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                // If the saved folder already passes IsProjectFolder, the click skips the channel,
                // startup and preparation work.
                string resolvedPath = moduleManager.GetPersistentVSExportFolder(activeVBProject);
                if (!IsProjectFolder(resolvedPath))
                {
                    if (!EnsureChannel(true)) return;

                    // When the channel is not alive, the click ends after the optional reporter
                    // call and shows no message.
                    if (!IsChannelAlive())
                    {
                        reporter?.GetHardwareId();
                        return;
                    }

                    EnsureStarted();

                    if (!TryResolveModulePath(activeVBProject, out resolvedPath, out message))
                    {
                        MessageBox.Show(message, "VOGEN", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }

                Process.Start("vogen://VBA_SYNC_NOW", resolvedPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法启动配置界面：" + ex.Message, "VOGEN", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 为工程准备源码目录并返回该目录；若工程所在文档正是当前活动文档，则在处理期间暂停同步。
        /// </summary>
        private bool TryResolveModulePath(dynamic activeVBProject, out string folder, out string message, bool silent = false)
        {
            string error = null;
            folder = null;
            message = null;

            if (activeVBProject == null)
            {
                message = Strings.Get(-281405783);
                return false;
            }

            string projectKey = Bridge?.GetProjectKey();
            bool paused = false;
            try
            {
                string activeDocumentPath;
                dynamic activeProject = FindActiveProject(out activeDocumentPath);
                string hostDocumentPath = moduleManager?.GetHostDocumentPath(activeVBProject);

                // A pause is sent only when all four conditions hold. Both paths go through
                // TrimAfterKnownExtension before the case-insensitive comparison, so they are cut
                // the same way.
                if (activeProject != null
                    && !string.IsNullOrEmpty(hostDocumentPath)
                    && string.Equals(PathResolver.TrimAfterKnownExtension(hostDocumentPath), PathResolver.TrimAfterKnownExtension(activeDocumentPath), StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(projectKey))
                {
                    ForwardMessage(SyncMessage.Pause(projectKey));
                    paused = true;
                }

                dynamic prepared = moduleManager.EnsureProjectExportFolder(activeVBProject, out error, null, silent);

                // The resume is sent straight after the export call, so the pause covers only
                // preparation, whether or not it succeeded.
                if (paused && !string.IsNullOrEmpty(projectKey))
                    ForwardMessage(SyncMessage.Resume(projectKey));

                if (!prepared)
                {
                    message = error ?? Strings.Get(-281405852);
                    return false;
                }

                folder = moduleManager.GetProjectExportFolder(activeVBProject);
                if (!IsProjectFolder(folder))
                {
                    // An empty folder and a folder without the marker file get different messages,
                    // and the second message names the folder.
                    message = string.IsNullOrEmpty(folder) ? Strings.Get(-281405945) : Strings.Get(-281405896) + folder;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // The resume is also sent on failure whenever the pause was sent.
                if (paused && !string.IsNullOrEmpty(projectKey))
                    ForwardMessage(SyncMessage.Resume(projectKey));

                message = FormatWithMessage(Strings.Get(-281287929), ex);
                return false;
            }
        }

        private static bool IsProjectFolder(string folder)
        {
            try
            {
                // A folder qualifies only if it is non-blank, exists and holds the marker file
                // named by Strings.Get. Any path error counts as false.
                return !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder) && File.Exists(Path.Combine(folder, Strings.Get(-281342312)));
            }
            catch
            {
                return false;
            }
        }
    }
}

/*
 * Handles the toolbar button that prepares a workbook's VBA project for AI editing and opens it in
 * an external editor. The handler checks the channel, takes a re-entry flag, finds the saved
 * workbook and its workspace folder, and asks the user which way to sync. The chosen mode is
 * corrected when its folders are missing. A modeless progress form then tracks the steps: stopping
 * the previous session, cleanup, import, export or direct open, and module registration. The
 * editor comes from a background start or from a found or user-picked executable. The flag is
 * always released at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Core;
using quarerix.UserConfig;


namespace quarerix
{
    public partial class Connect
    {
        #region OnStartupComplete

        /// <summary>
        /// Runs on the UI thread and blocks it until the whole flow ends. Progress is painted by
        /// pumping messages with Application.DoEvents after each ShowProgress call. Every early
        /// return after the re-entry flag is taken still passes through the outer finally.
        /// </summary>
        private void HandleOpenButtonClick(CommandBarButton Ctrl, ref bool CancelDefault)
        {
            // Filled only by TryRegisterModule further down. Its text becomes part of the
            // exception message when registration fails.
            string bindError = null;
            LogWriter.WriteLog("开始同步执行: 关闭按钮被点击");

            // This check runs before the re-entry flag is taken. A failed check returns without
            // ever touching exportHandlingFlag.
            if (!EnsureChannel(true))
            {
                LogWriter.WriteLog("权限检查失败，退出");
                return;
            }

            // 全局防重入，避免重复弹窗/重复导出
            if (Interlocked.CompareExchange(ref exportHandlingFlag, 1, 0) != 0)
            {
                // CompareExchange returned 1, so another click already owns the flag. This call
                // leaves before the try, so its finally cannot reset a flag that belongs to the
                // running call.
                LogWriter.WriteLog("导出处理正在进行中，忽略重复触发");
                return;
            }
            // Everything from here on is covered by the finally that sets exportHandlingFlag back
            // to 0, including the early returns below.
            try
            {
                // 确保基础管理器同步
                if (!IsChannelAlive())
                {
                    // When reporter is null, the null-conditional call shows nothing and the click
                    // simply ends.
                    reporter?.NotifyUnavailable();
                    return;
                }

                // The manager is created lazily on the first click against vbe and kept in the
                // field for later clicks.
                if (moduleManager == null)
                {
                    moduleManager = new VbaModuleManager(vbe);
                }

                // A null workbook is reported to the user as an unsaved file. workbookFilePath can
                // still be null after a non-null result, which is why it is null-guarded in the
                // log and later code.
                dynamic workbook = FindProjectWithRetry(out string workbookFilePath);
                if (workbook == null)
                {
                    LogWriter.WriteLog("Excel文件未保存，提示用户");
                    MessageBox.Show("检测到当前Excel文件尚未保存。\n\n请先保存文件到本地磁盘，然后再启动AI编程功能。",
                        "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                LogWriter.WriteLog("工作目录路径: " + (workbookFilePath ?? "<null>"));

                // workspacePath stays null and workspaceExists stays false unless GetWorkspacePath
                // returns a non-blank path.
                string workspacePath = null;
                bool workspaceExists = false;
                // 读取工作区根目录配置
                string workspaceRoot = AppSettings.Instance.WorkspaceRootPath;
                // Any exception from verifying the configured root, from GetWorkspacePath, or from
                // verifying the per-workbook path lands in the catch below. That catch ends the
                // click.
                try
                {
                    if (!string.IsNullOrWhiteSpace(workspaceRoot))
                    {
                        // The root is only verified when one is configured. The root is checked
                        // with true and the per-workbook path with false.
                        WorkspaceManager.VerifyWritableDirectory(workspaceRoot, true);
                    }

                    workspacePath = moduleManager.GetWorkspacePath(workbook);
                    if (!string.IsNullOrWhiteSpace(workspacePath))
                    {
                        // Existence is sampled before VerifyWritableDirectory runs on the same
                        // path, so workspaceExists describes the folder as it was found.
                        workspaceExists = Directory.Exists(workspacePath);
                        // Overwriting workspaceRoot makes the catch below report the per-workbook
                        // path when that path is the one whose verification fails.
                        workspaceRoot = workspacePath;
                        WorkspaceManager.VerifyWritableDirectory(workspacePath, false);
                    }
                }
                catch (Exception wex)
                {
                    LogWriter.WriteLog(string.Format("工作区目录处理失败: {0}, {1}", workspaceRoot, wex));

                    // 显示错误并让用户重新配置
                    MessageBox.Show(
                        "工作区目录无效: " + (workspaceRoot ?? "(空)") + "\n\n错误详情: " + wex.Message +
                        "\n\n" +
                        "请检查：\n" +
                        "1. 已安装所有必需的依赖环境\n" +
                        "2. 路径格式正确\n" +
                        "3. 磁盘有足够空间\n" +
                        "4. 路径前后没有额外的空格\n\n" +
                        "点击确定后将显示环境配置界面，请重新配置工作区根路径。",
                        "工作区目录错误",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    // The config dialog is shown and the click ends. The user has to press the
                    // button again after reconfiguring.
                    AppSettings.Instance.ShowConfigDialog(null);
                    return;
                }

                // Requires both the earlier sample and a fresh Directory.Exists check on a
                // non-empty path.
                bool hasLocalWorkspace = workspaceExists && !string.IsNullOrEmpty(workspacePath) && Directory.Exists(workspacePath);
                // Example: a workspace folder without project_metadata.json gives
                // hasLocalWorkspace true and hasRemoteProject false. That makes the sync-to-VBA
                // mode fall back to export further down.
                bool hasRemoteProject = hasLocalWorkspace && File.Exists(Path.Combine(workspacePath, "project_metadata.json"));

                // The display name is the file part of the saved path. The workbook's own Name is
                // read through late binding as a fallback. Both failures are swallowed, so the
                // name may stay null for the dialog and progress form.
                string excelFileNameForDialog = null;
                try
                {
                    if (!string.IsNullOrEmpty(workbookFilePath))
                    {
                        excelFileNameForDialog = Path.GetFileName(workbookFilePath);
                    }
                }
                catch
                {
                }
                if (string.IsNullOrWhiteSpace(excelFileNameForDialog))
                {
                    try
                    {
                        excelFileNameForDialog = workbook.Name;
                    }
                    catch
                    {
                    }
                }

                SyncDirection choice;
                bool keepOnTop;
                // The form is disposed at the end of the using block, so its choices are copied
                // into choice and keepOnTop first.
                using (StartAiProgrammingChoiceForm choiceForm = new StartAiProgrammingChoiceForm(hasRemoteProject, hasLocalWorkspace, excelFileNameForDialog, null))
                {
                    // 注册设置变更事件
                    choiceForm.AddTopMostListener(SetRunState);

                    // Any result other than OK ends the click before any cleanup or sync has
                    // started.
                    DialogResult dialogResult = choiceForm.ShowDialog();
                    if (dialogResult != DialogResult.OK)
                    {
                        LogWriter.WriteLog($"AI编程选择已取消，Result={dialogResult}");
                        return;
                    }

                    choice = choiceForm.GetSyncMode();
                    keepOnTop = choiceForm.IsTopMostChecked();
                    bool overlayPinEnabled = choiceForm.IsOverlayPinChecked();

                    // The setting is written only when the checkbox differs from the current
                    // state. A failed Save is ignored, but the pin button and host settings are
                    // still refreshed to the chosen value.
                    if (overlayPinEnabled != IsOverlayPinEnabled())
                    {
                        try
                        {
                            AppSettings.Instance.TraeOverlayPinButtonEnabled = overlayPinEnabled;
                            AppSettings.Instance.Save();
                        }
                        catch
                        {
                        }

                        RefreshOverlayPinButton();
                        SyncHostSettings();
                    }
                }

                LogWriter.WriteLog($"StartAiProgrammingVbaProjectSelection: Choice={choice} CreateNew={keepOnTop} AutoProj={hasRemoteProject} HasWorkspace={hasLocalWorkspace}");

                LogWriter.WriteLog("✅【选择后防重复打开】已在选择界面之前检查过桌面版状态，确保所有按钮都有此保护");

                // 保存用户选择的用户意图，影响后续业务选择
                IsProjectPinned = keepOnTop;
                // Runs after IsProjectPinned is assigned, so the button reflects the new value.
                // IsProjectPinned later decides whether RegisterHostCallbacks is started.
                RefreshButton();
                LogWriter.WriteLog("已保存用户选择");

                // Sync-to-VBA needs the metadata file, so without it the flow exports instead.
                // Export is the only mode that does not depend on an existing workspace.
                if (choice == SyncDirection.TraeSyncToVba && !hasRemoteProject)
                {
                    LogWriter.WriteLog("未找到项目元数据，改为从VBA同步到Trae");
                    choice = SyncDirection.VbaSyncToTrae;
                }
                // Direct open needs the folder itself. A missing workspace also falls back to
                // export.
                if (choice == SyncDirection.DirectOpen && !hasLocalWorkspace)
                {
                    LogWriter.WriteLog("工作区不存在，改为从VBA同步到Trae");
                    choice = SyncDirection.VbaSyncToTrae;
                }

                // Set back to null after every explicit Close. The finally below then only closes
                // and disposes a form that is still open. The inner catch uses the same null check
                // to choose between showing the error on the form or in a message box.
                ProgressForm progressForm = null;
                try
                {
                    try
                    {
                        // 创建并显示进度表单
                        progressForm = new ProgressForm();
                        progressForm.SetFileName(excelFileNameForDialog);
                        progressForm.Show();
                        LogWriter.WriteLog("进度表单已创建并显示");
                        // The form is modeless and the handler keeps the UI thread. DoEvents plus
                        // the short sleep lets it paint before the next step.
                        Application.DoEvents();
                        Thread.Sleep(50); // 确保表单有时间初始化

                        // 阶段1：准备阶段
                        progressForm.ShowProgress("正在准备AI编程环境...", 10);
                        LogWriter.WriteLog("进度表单阶段1：准备完成");
                        Application.DoEvents();
                        Thread.Sleep(100);

                        // 清理前停止Trae-Overlay.exe进程，防止文件锁定导致清理失败
                        ReportThrottle("Trae-Overlay.exe", 30000);
                        Bridge?.StopAll(30000);

                        try
                        {
                            // Stopping a running host also clears SavedResult, HostProjectPath,
                            // projectPath and the Bridge target, so no later step sees the
                            // previous session's project. Failures here are only logged and do not
                            // stop the flow.
                            if (HostConnection != null && HostConnection.IsRunning())
                            {
                                LogWriter.WriteLog("应用新adui：正在优雅关机");
                                HostConnection.Stop();
                                SavedResult = null;
                                HostProjectPath = null;
                                projectPath = null;

                                if (Bridge != null)
                                {
                                    Bridge.SetTarget(null, null);
                                    Bridge.ClearTarget();
                                }
                            }
                        }
                        catch (Exception closeEx)
                        {
                            LogWriter.WriteLog("应用新adui：优雅关机异常: " + closeEx.Message);
                        }

                        // 阶段2：清理配置和环境
                        progressForm.ShowProgress("正在清理之前的配置和环境...", 15);
                        LogWriter.WriteLog("进度表单阶段2：开始清理环境");
                        Application.DoEvents();

                        LogWriter.WriteLog("开始确认宿主服务已启动");
                        // The host service is brought up after the previous session was stopped.
                        // Its readiness is only logged here and is checked again before launching
                        // the editor.
                        EnsureStarted();
                        LogWriter.WriteLog($"宿主服务状态: {Host != null && Host.IsReady()}");

                        progressForm.ShowProgress("正在清理项目环境...", 20);
                        Application.DoEvents();

                        // Cleanup runs for all three modes, before any import, export or direct
                        // open.
                        CleanupVbaProject(workbook);

                        string stageMessage;
                        if (choice == SyncDirection.TraeSyncToVba)
                        {
                            stageMessage = "正在处理Excel文件: " + excelFileNameForDialog + " - 正在从Trae工作区同步到VBA...";
                        }
                        else if (choice == SyncDirection.DirectOpen)
                        {
                            stageMessage = "正在处理Excel文件: " + excelFileNameForDialog + " - 正在直接打开工作区...";
                        }
                        else
                        {
                            stageMessage = "正在处理Excel文件: " + excelFileNameForDialog + " - 正在同步VBA项目文件到Trae工作区...";
                        }
                        progressForm.ShowProgress(stageMessage, 25);
                        Application.DoEvents();
                        Thread.Sleep(50);

                        // Only the export branch below can assign exportTask. Import and direct
                        // open leave it null.
                        Task<bool> exportTask = null;
                        bool operationSuccessful;
                        string targetWorkspacePath;

                        if (choice == SyncDirection.TraeSyncToVba)
                        {
                            LogWriter.WriteLog("从Trae工作区同步到VBA: " + workspacePath);
                            // Success in this mode rests only on the import result. The editor
                            // target is the existing workspace.
                            operationSuccessful = moduleManager.ImportFromWorkspace(workbook, workspacePath);
                            targetWorkspacePath = workspacePath;
                            LogWriter.WriteLog($"同步到VBA结果: {operationSuccessful}");
                        }
                        else if (choice == SyncDirection.DirectOpen)
                        {
                            LogWriter.WriteLog("直接打开工作区: " + workspacePath);
                            // No files are touched. The fallback above guarantees that
                            // workspacePath pointed to an existing folder when the flags were
                            // computed.
                            operationSuccessful = true;
                            targetWorkspacePath = workspacePath;
                        }
                        else
                        {
                            LogWriter.WriteLog("开始导出VBA模块到Trae工作区");
                            try
                            {
                                // The editor is started on the export folder in the background
                                // (StartHostAsync) and is best effort. An exception here is only
                                // logged. operationSuccessful depends solely on
                                // ExportVbaModulesToLocal below. exportTask stays null when the
                                // folder is empty or an exception occurs.
                                dynamic exportFolder = moduleManager.GetExportFolder(workbook);
                                if (!string.IsNullOrEmpty(exportFolder))
                                {
                                    Directory.CreateDirectory(exportFolder);
                                    // The info file is written before StartHostAsync is called, so
                                    // the folder already holds it when the background start
                                    // begins.
                                    ProcessIdentity.WriteInfoFile(exportFolder, BuildWorkbookInfo(workbook, workbookFilePath));
                                    exportTask = StartHostAsync(exportFolder);
                                    LogWriter.WriteLog($"工作区导出任务已启动: {exportFolder}");
                                }
                            }
                            catch (Exception exportEx)
                            {
                                LogWriter.WriteLog("工作区导出出现异常: " + exportEx.Message);
                            }

                            // The export runs while the background start may still be in progress.
                            // Its result and GetExportedWorkspacePath decide success and the
                            // editor target.
                            operationSuccessful = moduleManager.ExportVbaModulesToLocal(workbook);
                            targetWorkspacePath = moduleManager.GetExportedWorkspacePath(workbook);
                            LogWriter.WriteLog($"VBA模块导出完成，结果: {operationSuccessful}，工作区: {targetWorkspacePath}");
                        }

                        // Import and export share the same 50 percent text. Direct open uses its
                        // own.
                        if (operationSuccessful)
                        {
                            if (choice == SyncDirection.TraeSyncToVba)
                            {
                                progressForm.ShowProgress("本地文件处理完成...", 50);
                            }
                            else if (choice == SyncDirection.DirectOpen)
                            {
                                progressForm.ShowProgress("工作区已就绪...", 50);
                            }
                            else
                            {
                                progressForm.ShowProgress("本地文件处理完成...", 50);
                            }
                            Application.DoEvents();

                            string pathForTrae = targetWorkspacePath;
                            LogWriter.WriteLog("目标工作区: " + pathForTrae);

                            // Registration must succeed before the editor is used. A failure
                            // throws, and the inner catch shows the message on the progress form
                            // for two seconds.
                            if (!TryRegisterModule(workbook, pathForTrae, "OnStartupButtonClick", out bindError))
                            {
                                throw new InvalidOperationException("工作区关联失败: " + bindError);
                            }

                            // When the background start reports success (or is still running),
                            // the editor is taken as opened on the workspace by it. The editor
                            // lookup and launch below are then skipped entirely. A null exportTask
                            // takes the launch path.
                            if (WaitForHostTask(exportTask))
                            {
                                progressForm.ShowProgress("Trae编辑器已就绪", 100);
                                Application.DoEvents();
                                Thread.Sleep(300);
                                progressForm.Close();
                                progressForm = null;
                            }
                            else
                            {
                                progressForm.ShowProgress("正在查找Trae编辑器...", 60);
                                Application.DoEvents();

                                LogWriter.WriteLog("开始查找Trae安装路径");
                                // A fresh StringBuilder is passed in. The null-conditional
                                // GetLabel gives null when no install location is resolved, and
                                // that triggers the prompt below.
                                string traePath = ResolveInstallLocation(new StringBuilder())?.GetLabel();
                                LogWriter.WriteLog("Trae安装路径: " + (traePath ?? "<null>"));

                                if (string.IsNullOrEmpty(traePath))
                                {
                                    LogWriter.WriteLog("未找到Trae安装路径，询问用户");
                                    // The progress form is hidden while the user answers. It is
                                    // shown again only when a path was obtained. Otherwise the
                                    // else branch below closes it and nothing is launched.
                                    progressForm.Hide();
                                    if (MessageBox.Show("未找到Trae编辑器。\n\n是否手动选择Trae.exe的位置？", "错误",
                                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                    {
                                        LogWriter.WriteLog("用户选择手动指定Trae路径");
                                        traePath = BrowseForTraePath();
                                        LogWriter.WriteLog("用户选择的Trae路径: " + (traePath ?? "(未选择)"));
                                    }
                                    else
                                    {
                                        LogWriter.WriteLog("用户取消选择Trae路径");
                                    }

                                    if (!string.IsNullOrEmpty(traePath))
                                    {
                                        progressForm.Show();
                                    }
                                }

                                if (!string.IsNullOrEmpty(traePath))
                                {
                                    LogWriter.WriteLog("准备启动Trae编辑器");
                                    progressForm.ShowProgress("正在启动Trae编辑器...", 70);
                                    Application.DoEvents();

                                    // The wait of WaitForHostReady(800) happens only when
                                    // initialized and a Host exists but is not ready. A null Host
                                    // skips it.
                                    if (isInitialized && Host != null && !Host.IsReady())
                                    {
                                        LogWriter.WriteLog("宿主服务尚未就绪，等待中");
                                        WaitForHostReady(800);
                                        LogWriter.WriteLog($"等待后宿主服务状态: {Host != null && Host.IsReady()}");
                                    }

                                    LogWriter.WriteLog("开始启动Trae");
                                    progressForm.ShowProgress("所有准备工作已完成，正在启动Trae编辑器...", 80);
                                    Application.DoEvents();

                                    string traeDirectory = Path.GetDirectoryName(traePath);
                                    LogWriter.WriteLog("启动Trae: " + traePath + "，工作区: " + pathForTrae);
                                    // True means an already running editor was reused for the
                                    // workspace. Then no new process is started, traeProcess stays
                                    // null, and no PID or exit watcher is recorded.
                                    bool reusedInstance = RunWithTimeout(traePath, pathForTrae, 1500);
                                    try
                                    {
                                        Process traeProcess = null;
                                        if (!reusedInstance)
                                        {
                                            LogWriter.WriteLog("未能复用已运行的Trae，启动新进程");
                                            // The workspace path is quoted so a path with spaces
                                            // reaches the editor as one argument. An empty path
                                            // starts the editor with no arguments, in its own
                                            // directory.
                                            ProcessStartInfo startInfo = new ProcessStartInfo
                                            {
                                                FileName = traePath,
                                                Arguments = string.IsNullOrEmpty(pathForTrae) ? string.Empty : "\"" + pathForTrae + "\"",
                                                UseShellExecute = true,
                                                WorkingDirectory = traeDirectory,
                                                WindowStyle = ProcessWindowStyle.Normal
                                            };
                                            try
                                            {
                                                traeProcess = Process.Start(startInfo);
                                            }
                                            catch (Exception startEx)
                                            {
                                                LogWriter.WriteLog("启动Trae进程失败: " + startEx.GetType().Name + ": " + startEx.Message);
                                                // The rethrow reaches the launchEx catch below,
                                                // which handles access-denied errors and passes
                                                // everything else on.
                                                throw;
                                            }

                                            if (traeProcess == null)
                                            {
                                                LogWriter.WriteLog("Trae进程对象为空");
                                            }
                                            else
                                            {
                                                // Stays 0 in the log when the Id cannot be read from
                                                // the started process.
                                                int processId = 0;
                                                try
                                                {
                                                    processId = traeProcess.Id;
                                                }
                                                catch
                                                {
                                                }
                                                LogWriter.WriteLog($"Trae进程已启动，PID={processId}");
                                            }
                                        }

                                        try
                                        {
                                            // The normalized path is the shared key for
                                            // ActiveProjectKey, the ProcessIds map and the
                                            // watcher. A PID is stored only for a live process
                                            // with a positive Id.
                                            string projectKey = NormalizePath(pathForTrae);
                                            ActiveProjectKey = projectKey;
                                            try
                                            {
                                                if (traeProcess != null && !traeProcess.HasExited && traeProcess.Id > 0)
                                                {
                                                    ProcessIds[projectKey] = traeProcess.Id;
                                                }
                                            }
                                            catch
                                            {
                                            }
                                            // Every failure in this bookkeeping is swallowed, so
                                            // the launch is still reported as successful even if
                                            // tracking could not be set up.
                                            StartWatcher(projectKey);
                                            // Both follow-up tasks run on the thread pool, and the
                                            // click handler does not wait for them. Callback
                                            // registration only starts when the user chose to keep
                                            // the project pinned.
                                            Task.Run(new Action(WaitForHostHandle));
                                            if (IsProjectPinned)
                                            {
                                                Task.Run(new Action(RegisterHostCallbacks));
                                            }
                                        }
                                        catch
                                        {
                                        }

                                        progressForm.ShowProgress("Trae编辑器已启动", 100);
                                        Application.DoEvents();
                                        Thread.Sleep(300);
                                        progressForm.Close();
                                        progressForm = null;

                                        if (traeProcess != null)
                                        {
                                            // Exit watching is started only for a process created
                                            // here, never for a reused instance.
                                            Task.Run(new Action(new ProcessExitWatcher { Process = traeProcess }.WatchExit));
                                        }
                                    }
                                    catch (Exception launchEx)
                                    {
                                        // Only access-denied errors are handled here, with a
                                        // permissions message. The form is closed and the click
                                        // ends normally. Other errors are rethrown to the inner
                                        // catch.
                                        if (ProcessOperationException.IsAccessDenied(launchEx))
                                        {
                                            progressForm.Hide();
                                            MessageBox.Show(
                                                new ProcessOperationException("启动Trae编辑器", "Trae", "请检查Trae安装目录的访问权限", launchEx, null, null).Message,
                                                "权限不足", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                            progressForm.Close();
                                            progressForm = null;
                                        }
                                        else
                                        {
                                            throw;
                                        }
                                    }
                                }
                                else
                                {
                                    progressForm.Close();
                                    progressForm = null;
                                    LogWriter.WriteLog("未获取到Trae路径，已取消启动");
                                }
                            }
                        }
                        else
                        {
                            // Reached when import or export returned false. The form shows the
                            // notice at 0 percent for one second, then a message box repeats it.
                            progressForm.ShowProgress(choice == SyncDirection.TraeSyncToVba
                                ? "Trae编辑器启动条件未满足，请自手动启动编辑器..."
                                : "Trae编辑器启动条件未满足，请自手动启动编辑器...", 0);
                            Application.DoEvents();
                            Thread.Sleep(1000);

                            // 关闭进度表单
                            progressForm.Close();
                            progressForm = null;

                            // 显示提示，让用户知道状态
                            MessageBox.Show(
                                (choice == SyncDirection.TraeSyncToVba ? "Trae编辑器启动条件未满足。\n" : "Trae编辑器启动条件未满足。\n") +
                                "请检查当前条件以便使用AI编程扩展功能。\n\n",
                                "Trae编辑器启动条件未满足", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            LogWriter.WriteLog($"用户提示: Trae编辑器启动条件未满足，模式: {choice}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error text stays on the still-open form for two seconds.
                        // progressForm is not set to null after Close, so the finally closes and
                        // disposes it again, and those errors are swallowed there.
                        if (progressForm != null)
                        {
                            try
                            {
                                // 在进度表单上显示错误信息
                                progressForm.ShowProgress(DescribeError(ex), 0);
                                Application.DoEvents();
                                Thread.Sleep(2000);
                                progressForm.Close();
                            }
                            catch
                            {
                                // 忽略进度表单更新失败
                            }
                        }
                        else
                        {
                            // A null form means it was already closed on a success path, so a
                            // message box is used instead.
                            MessageBox.Show(FormatWithMessage("操作执行中发生异常", ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }

                        LogWriter.WriteLog("异常详情: " + ex.GetType().Name + ": " + ex.Message + "\n堆栈: " + ex.StackTrace);
                    }
                }
                finally
                {
                    // 后处理控制
                    if (progressForm != null)
                    {
                        try
                        {
                            // Hide, Close and Dispose each sit in their own try, so a failure in
                            // one does not skip the others. This runs on success, on failure and
                            // after the catches above.
                            if (progressForm.Visible)
                            {
                                progressForm.Hide();
                            }
                        }
                        catch { }
                        try
                        {
                            progressForm.Close();
                        }
                        catch { }
                        try
                        {
                            progressForm.Dispose();
                        }
                        catch { }
                        progressForm = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything not handled by the inner catch, such as errors from the choice
                // dialog, the display-name steps, or a rethrow from the inner catch itself.
                LogWriter.WriteLog("严重错误: " + ex.GetType().Name + ": " + ex.Message + "\n堆栈: " + ex.StackTrace);
                MessageBox.Show(FormatWithMessage("操作执行中发生异常", ex),
                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 释放全局防重入锁
                Interlocked.Exchange(ref exportHandlingFlag, 0);
                // The flag reset just above runs on every path after the flag was taken, including
                // early returns and exceptions, so the next click can proceed.
                LogWriter.WriteLog("OnStartup按钮点击处理结束");
            }
        }

        #endregion
    }
}

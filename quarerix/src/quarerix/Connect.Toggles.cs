/*
 * Handlers behind the add-in's command-bar buttons and settings events: starting and stopping the
 * sync bridge, toggling saved options, pinning windows topmost, launching and tracking the host
 * process, and classifying VBA components. Most button handlers end in
 * WindowInterop.ActivateWindow or WindowNative2.SetWindowTopmost, which return a dictionary. A
 * boxed true under the StringTable.dkd(-281345495) key means success; any other value or a missing
 * key counts as failure. The shared state kept here is IsProjectPinned, IsMainWindowPinned,
 * ActiveProjectKey, ProcessIds and MainWindowHandle. Button state is rebuilt from these flags
 * after every attempt, so the UI follows the last successful change rather than the click.
 */
using System;
using System.Collections.Generic;
using System.Management; // 引用WMI
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Net.Http;
using Microsoft.Vbe.Interop;
using Extensibility;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VBIDE = Microsoft.Vbe.Interop;
using Logger = LogWriter;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// Starts or stops the bridge and reports the outcome in a message box. If Bridge is null
        /// on entry, EnsureStarted creates it, and the running check below then acts on that new
        /// instance. Any exception is shown with its message through FormatWithMessage instead of
        /// reaching the Office host.
        /// </summary>
        private void ToggleServer(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
        {
            try
            {
                if (Bridge == null)
                {
                    EnsureStarted();
                }
                // EnsureStarted may still leave Bridge null. The method stops here so that the
                // IsRunning calls below never dereference null.
                if (Bridge == null)
                {
                    MessageBox.Show(StringTable.dkd(-281391026), StringTable.dkd(-281298027), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                if (Bridge.IsRunning())
                {
                    Bridge.Stop();
                    MessageBox.Show(StringTable.dkd(-281391085), StringTable.dkd(-281298027), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                // Reached only when the bridge exists but is not running. The IsRunning check
                // afterwards is what decides between the success message and the warning.
                EnsureStarted();
                if (Bridge.IsRunning())
                {
                    MessageBox.Show(StringTable.dkd(-281391104), StringTable.dkd(-281298027), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else
                {
                    MessageBox.Show(StringTable.dkd(-281390095), StringTable.dkd(-281298027), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(FormatWithMessage(StringTable.dkd(-281390154), ex), StringTable.dkd(-281298027), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Enumerates the open VBA projects and then asks FindActiveProject for the active one,
        /// discarding its out value. Each stage has its own catch, so a failure in
        /// FindActiveProject is ignored on its own, and a failure while enumerating skips
        /// everything.
        /// </summary>
        private void ScanOpenProjects()
        {
            try
            {
                foreach (object project in vbe.VBProjects)
                {
                }
                try
                {
                    FindActiveProject(out string _);
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the configured sync port as text. If reading the settings throws, it returns a
        /// fixed StringTable text instead, so callers always get a non-null string.
        /// </summary>
        private string GetSyncPortText()
        {
            try
            {
                int syncServerPort = UserConfig.AppSettings.Instance.SyncServerPort;
                return syncServerPort.ToString();
            }
            catch
            {
                return StringTable.dkd(-281390171);
            }
        }

        /// <summary>
        /// Same pattern as GetSyncPortText, for the MCP port, with its own fallback text.
        /// </summary>
        private string GetMcpPortText()
        {
            try
            {
                int mcpServerPort = UserConfig.AppSettings.Instance.McpServerPort;
                return mcpServerPort.ToString();
            }
            catch
            {
                return StringTable.dkd(-281390168);
            }
        }

        /// <summary>
        /// Runs the host process and connection checks only after initialization. It then queries
        /// the bridge's project key; the null-conditional covers a bridge that has not been
        /// created. Every exception is swallowed.
        /// </summary>
        private void RefreshState(string projectKey)
        {
            try
            {
                if (isInitialized)
                {
                    IsHostProcessRunning();
                    if (Host != null)
                    {
                        Host.IsConnected();
                    }
                }
                Bridge?.GetProjectKey();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs the changed-module export. A failure is reported as a fixed prefix followed by the
        /// exception message.
        /// </summary>
        private void OnPrimaryCommand(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
        {
            try
            {
                ExportActiveModuleIfChanged();
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringTable.dkd(-281390177) + ex.Message, StringTable.dkd(-281298027), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Builds the diagnostic report, using the same error reporting as OnPrimaryCommand.
        /// </summary>
        private void OnSecondaryCommand(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
        {
            try
            {
                BuildDiagnosticReport();
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringTable.dkd(-281390177) + ex.Message, StringTable.dkd(-281298027), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        // MCP配置菜单命令
        private void OnShowConfigClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
        {
            try
            {
                // A null owner is passed to the config dialog, so it is not parented to a specific
                // window here.
                UserConfig.AppSettings.Instance.ShowConfigDialog(null);
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringTable.dkd(-281390218) + ex.Message, StringTable.dkd(-281390227), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        // 切换模式激活
        private void OnToggleMouseHoverClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
        {
            try
            {
                var config = UserConfig.AppSettings.Instance;
                // The flag is flipped and saved before the message is built, so the new value
                // persists even if building or showing the message throws.
                config.EnableMouseHoverActivation = !config.EnableMouseHoverActivation;
                config.Save();
                string activationType = config.EnableMouseHoverActivation ? StringTable.dkd(-281336655) : StringTable.dkd(-281336628);
                string activationMethod = config.EnableMouseHoverActivation ? StringTable.dkd(-281336376) : StringTable.dkd(-281336379);
                // The message is put together from StringTable fragments. The two texts chosen
                // above depend on the new flag, and each port is inserted through string.Format
                // using a StringTable template.
                MessageBox.Show(StringTable.dkd(-281390256) + activationType + StringTable.dkd(-281390275) + activationMethod + StringTable.dkd(-281343554) + string.Format(StringTable.dkd(-281390332), config.SyncServerPort) + string.Format(StringTable.dkd(-281390367), config.McpServerPort), StringTable.dkd(-281390392), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex2)
            {
                MessageBox.Show(StringTable.dkd(-281390425) + ex2.Message, StringTable.dkd(-281390227), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Asks WindowInterop to activate the host window, passing true, the project file name and
        /// the cached process id. Host data from the result is applied only when the success key
        /// holds a boxed true. Every exception is swallowed.
        /// </summary>
        private void OnConnectClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
        {
            try
            {
                string text = GetProjectFileName();
                int num2 = FindCachedProcessId();
                Dictionary<string, object> dictionary = WindowInterop.ActivateWindow(true, text, num2);
                if (dictionary.ContainsKey(StringTable.dkd(-281345495)) && (dictionary[StringTable.dkd(-281345495)] as bool?) == true)
                {
                    ApplyHostMessage(dictionary);
                }
                else if (dictionary.ContainsKey(StringTable.dkd(-281342616)))
                {
                    string text2 = dictionary[StringTable.dkd(-281342616)]?.ToString();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Mirror of OnConnectClick with false. On success it also minimizes the main window
        /// through RestoreMainWindow.
        /// </summary>
        private void OnDisconnectClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
        {
            try
            {
                string text = GetProjectFileName();
                int num2 = FindCachedProcessId();
                Dictionary<string, object> dictionary = WindowInterop.ActivateWindow(false, text, num2);
                if (dictionary.ContainsKey(StringTable.dkd(-281345495)) && (dictionary[StringTable.dkd(-281345495)] as bool?) == true)
                {
                    ApplyHostMessage(dictionary);
                    RestoreMainWindow();
                }
                else if (dictionary.ContainsKey(StringTable.dkd(-281342616)))
                {
                    string text2 = dictionary[StringTable.dkd(-281342616)]?.ToString();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the overlay pin setting. Any failure to read the settings is treated as disabled.
        /// </summary>
        private bool IsOverlayPinEnabled()
        {
            try
            {
                return UserConfig.AppSettings.Instance.TraeOverlayPinButtonEnabled;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Pushes the active project paths, the overlay pin flag and the bridge's resolved path to
        /// the host. It needs initialization, a host, and non-empty projectPath and
        /// HostProjectPath; otherwise it does nothing. The resolved path is null when there is no
        /// bridge.
        /// </summary>
        private void SyncHostSettings()
        {
            try
            {
                if (!isInitialized || Host == null)
                    return;

                if (string.IsNullOrEmpty(projectPath) || string.IsNullOrEmpty(HostProjectPath))
                    return;

                Host.SetActiveProject(projectPath, HostProjectPath, IsOverlayPinEnabled(), Bridge?.GetResolvedPath());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Makes the overlay pin button match the saved setting: pressed with one caption when
        /// enabled, released with the other when not. It does nothing if the button was never
        /// created.
        /// </summary>
        private void RefreshOverlayPinButton()
        {
            try
            {
                if (OverlayPinButton == null)
                    return;
                bool flag = IsOverlayPinEnabled();
                OverlayPinButton.State = (flag ? Microsoft.Office.Core.MsoButtonState.msoButtonDown : Microsoft.Office.Core.MsoButtonState.msoButtonUp);
                OverlayPinButton.Caption = (flag ? StringTable.dkd(-281281184) : StringTable.dkd(-281281125));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Settings-change handler. It updates the button first and then sends the same flag to the
        /// host, so both reflect one read of the settings.
        /// </summary>
        private void OnRefreshRequested(object sender, SettingsEventArgs e)
        {
            try
            {
                RefreshOverlayPinButton();
                SyncHostSettings();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Inverts the saved overlay pin flag; an unreadable setting counts as false, so the first
        /// click then enables it. Saving, updating the button and syncing to the host each have
        /// their own catch, so one failing step does not stop the next.
        /// </summary>
        private void OnOverlayPinClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
        {
            try
            {
                bool flag = false;
                try
                {
                    flag = UserConfig.AppSettings.Instance.TraeOverlayPinButtonEnabled;
                }
                catch
                {
                    flag = false;
                }
                bool flag2 = !flag;
                try
                {
                    UserConfig.AppSettings.Instance.TraeOverlayPinButtonEnabled = flag2;
                    UserConfig.AppSettings.Instance.Save();
                }
                catch (Exception)
                {
                }
                try
                {
                    if (OverlayPinButton != null)
                    {
                        OverlayPinButton.State = (flag2 ? Microsoft.Office.Core.MsoButtonState.msoButtonDown : Microsoft.Office.Core.MsoButtonState.msoButtonUp);
                        OverlayPinButton.Caption = (flag2 ? StringTable.dkd(-281281184) : StringTable.dkd(-281281125));
                    }
                }
                catch
                {
                }
                // Runs after the save attempt, so the host receives the flag read back from
                // settings by IsOverlayPinEnabled.
                SyncHostSettings();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 切换状态
        /// </summary>
        private void OnProjectPinClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
        {
            try
            {
                // Requests the opposite of the current pin state. A true minimizeOnUnpin means
                // unpinning also minimizes the main window.
                bool status = !IsProjectPinned;
                SetProjectTopMost(status, true);
            }
            catch (Exception)
            {
                // SetProjectTopMost catches its own exceptions; this refresh covers anything
                // thrown before it is called.
                RefreshButton();
            }
        }

        /// <summary>
        /// 切换Trae置顶（统一绑定逻辑），并可选择是否将Excel置底
        /// </summary>
        private bool SetProjectTopMost(bool pinned, bool minimizeOnUnpin = true)
        {
            // Pins or unpins the project window through WindowInterop.ActivateWindow and returns
            // whether that succeeded. IsProjectPinned changes only on success. On failure the
            // button is still refreshed, so it falls back to the unchanged flag.
            bool result;
            try
            {
                string item = GetProjectFileName();
                int item2 = FindCachedProcessId();
                Dictionary<string, object> dictionary = WindowInterop.ActivateWindow(pinned, item, item2);
                if (dictionary.ContainsKey(StringTable.dkd(-281345495)) && (dictionary[StringTable.dkd(-281345495)] as bool?) == true)
                {
                    ApplyHostMessage(dictionary);
                    IsProjectPinned = pinned;
                    RefreshButton();
                    // The window state is saved under ActiveProjectKey after the flag changes, so
                    // the stored record holds the new pin state.
                    SaveWindowState(ActiveProjectKey, true);
                    // Only a successful unpin can minimize the main window. SyncTopMostState
                    // passes false here so that syncing never minimizes.
                    if (!pinned && minimizeOnUnpin)
                    {
                        RestoreMainWindow();
                    }
                    result = true;
                }
                else
                {
                    if (dictionary.ContainsKey(StringTable.dkd(-281342616)))
                    {
                        dictionary[StringTable.dkd(-281342616)]?.ToString();
                    }
                    RefreshButton();
                    result = false;
                }
            }
            catch (Exception)
            {
                RefreshButton();
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Starts HostStarter.Launch on the thread pool for the given project key. A blank key
        /// returns null instead of a task; WaitForHostTask treats that as false.
        /// </summary>
        private Task<bool> StartHostAsync(string projectKey)
        {
            if (string.IsNullOrWhiteSpace(projectKey))
            {
                return null;
            }
            return Task.Run(new Func<bool>(new HostStarter { Name = projectKey, Owner = this }.Launch));
        }

        /// <summary>
        /// 等待启动完成（最多100ms）
        /// </summary>
        private bool WaitForHostTask(Task<bool> task)
        {
            if (task == null)
            {
                return false;
            }
            try
            {
                // Waits at most 100 ms. A task that finished returns its own result and logs it. A
                // task still running after 100 ms is counted as success, and it keeps running in
                // the background.
                if (task.Wait(100))
                {
                    bool result = task.Result;
                    Logger.WriteLog(string.Format(StringTable.dkd(-281390458), result));
                    return result;
                }
                else
                {
                    Logger.WriteLog(StringTable.dkd(-281390537));
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog(StringTable.dkd(-281387546) + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Records a launched host process for the normalized project key. It sets
        /// ActiveProjectKey, stores the process id, starts the watcher and queues a window-handle
        /// refresh. When the project is pinned it also registers host callbacks, and it watches for
        /// the process to exit, all on background tasks.
        /// </summary>
        private void OnProcessLaunched(string projectKey, Process process)
        {
            try
            {
                string text2 = NormalizePath(projectKey);
                ActiveProjectKey = text2;
                try
                {
                    // HasExited and Id can throw for a process that is not usable. This inner
                    // catch lets the watcher and refresh steps still run when that happens.
                    if (process != null && !process.HasExited && process.Id > 0)
                    {
                        ProcessIds[text2] = process.Id;
                    }
                }
                catch
                {
                }
                StartWatcher(text2);
                ScheduleRefresh();
                if (IsProjectPinned)
                {
                    Task.Run(new Action(RegisterHostCallbacks));
                }
                if (process != null)
                {
                    Task.Run(new Action(new ProcessExitWatcher { Process = process }.WatchExit));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog(StringTable.dkd(-281387607) + ex.Message);
            }
        }

        /// <summary>
        /// Runs WaitForHostHandle as a background task; the caller does not wait for it.
        /// </summary>
        private void ScheduleRefresh()
        {
            Task.Run(new Action(WaitForHostHandle));
        }

        /// <summary>
        /// Classifies a VBA component. The two reflection checks on moduleManager are tried first.
        /// After that, the lower-cased file extension (dot included, empty when there is none) is
        /// looked up in four tables in order, and the first table that matches wins. Unmatched
        /// input and any exception both give the StringTable.dkd(-281387748) kind.
        /// </summary>
        private string GetModuleKind(object component, string fileName)
        {
            try
            {
                if (moduleManager != null)
                {
                    if (InvokeModuleCheck(StringTable.dkd(-281387670), component))
                    {
                        return StringTable.dkd(-281330996);
                    }
                    if (InvokeModuleCheck(StringTable.dkd(-281387695), component))
                    {
                        return StringTable.dkd(-281339356);
                    }
                }
                // Array.IndexOf compares strings exactly. An extension such as ".BAS" becomes
                // ".bas" here and matches only if a table holds that same lower-case text.
                string extension = string.IsNullOrEmpty(fileName) ? string.Empty : Path.GetExtension(fileName).ToLowerInvariant();
                string[] firstKindExtensions =
                {
                    StringTable.dkd(-281401664), StringTable.dkd(-281401673), StringTable.dkd(-281401669),
                    StringTable.dkd(-281401681), StringTable.dkd(-281401709), StringTable.dkd(-281401721),
                    StringTable.dkd(-281401717), StringTable.dkd(-281387708), StringTable.dkd(-281387701),
                    StringTable.dkd(-281387727)
                };
                string[] secondKindExtensions =
                {
                    StringTable.dkd(-281401729), StringTable.dkd(-281401758), StringTable.dkd(-281401770),
                    StringTable.dkd(-281401766), StringTable.dkd(-281401791), StringTable.dkd(-281401803),
                    StringTable.dkd(-281401799), StringTable.dkd(-281401812)
                };
                string[] thirdKindExtensions =
                {
                    StringTable.dkd(-281401837), StringTable.dkd(-281401850), StringTable.dkd(-281401846),
                    StringTable.dkd(-281402882), StringTable.dkd(-281402910), StringTable.dkd(-281402922),
                    StringTable.dkd(-281402918), StringTable.dkd(-281402930), StringTable.dkd(-281402958)
                };
                string[] fourthKindExtensions =
                {
                    StringTable.dkd(-281387740), StringTable.dkd(-281387733)
                };
                // The first table maps to the same kind as the second reflection check, and the
                // second table to the same kind as the first check. The file-name path therefore
                // agrees with the module manager for those two kinds.
                if (Array.IndexOf(firstKindExtensions, extension) >= 0)
                {
                    return StringTable.dkd(-281339356);
                }
                if (Array.IndexOf(secondKindExtensions, extension) >= 0)
                {
                    return StringTable.dkd(-281330996);
                }
                if (Array.IndexOf(thirdKindExtensions, extension) >= 0)
                {
                    return StringTable.dkd(-281331021);
                }
                if (Array.IndexOf(fourthKindExtensions, extension) >= 0)
                {
                    return StringTable.dkd(-281331040);
                }
                return StringTable.dkd(-281387748);
            }
            catch
            {
                return StringTable.dkd(-281387748);
            }
        }

        /// <summary>
        /// Calls the named instance method on moduleManager through reflection, whether public or
        /// non-public, with the component as its only argument, and unboxes the result as bool. A
        /// missing method or a non-bool result throws, and GetModuleKind catches that.
        /// </summary>
        private bool InvokeModuleCheck(string methodName, object component)
        {
            object result = moduleManager.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, moduleManager, new object[] { component });
            return (bool)result;
        }

        /// <summary>
        /// Saves one setting through SettingSaveClosure on a pool thread and waits up to timeoutMs
        /// for it. It returns false without starting the save when the host is missing or
        /// disconnected. With timeoutMs = 500, a save that takes 800 ms is logged as timed out and
        /// returns false, while the save itself carries on in the background.
        /// </summary>
        private bool RunWithTimeout(string settingKey, string settingValue, int timeoutMs)
        {
            SettingSaveClosure closure = new SettingSaveClosure { Host = this, SettingKey = settingKey, SettingValue = settingValue };
            try
            {
                if (Host == null || !Host.IsConnected())
                {
                    Logger.WriteLog(StringTable.dkd(-281387762));
                    return false;
                }
                if (Task.Run(new Action(closure.Save)).Wait(timeoutMs))
                {
                    Logger.WriteLog(StringTable.dkd(-281387835));
                    return true;
                }
                Logger.WriteLog(string.Format(StringTable.dkd(-281387956), timeoutMs));
                return false;
            }
            catch (Exception ex)
            {
                Logger.WriteLog(StringTable.dkd(-281387065) + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 最小化Excel主窗口
        /// </summary>
        private void RestoreMainWindow()
        {
            // Minimizes the stored main window. A zero handle is skipped. A handle that no longer
            // names a window is reset to zero, so later calls return at once.
            try
            {
                var handle = MainWindowHandle;
                if (handle == IntPtr.Zero) return;
                if (!IsWindow(handle))
                {
                    MainWindowHandle = IntPtr.Zero;
                    return;
                }
                // Command 6 passed to the Win32 ShowWindow is SW_MINIMIZE. Its return value only
                // reports the previous visibility, so it is discarded.
                _ = ShowWindow(handle, 6);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Brings the project window's topmost state in line with the requested value. If the
        /// current state cannot be read, nothing changes. When the state already matches, only the
        /// flag and the button are updated, which avoids another ActivateWindow call; otherwise
        /// SetProjectTopMost is called without minimizing.
        /// </summary>
        private void SyncTopMostState(bool pinned)
        {
            try
            {
                bool current;
                try
                {
                    if (WindowInterop.TryGetWindowState(out UserConfig.TraeProjectWindowState state, out string error) && state != null)
                    {
                        current = state.TopMost;
                    }
                    else
                    {
                        return;
                    }
                }
                catch { return; }

                // 若当前状态与目标一致，则短路返回
                if (current == pinned)
                {
                    IsProjectPinned = pinned;
                    RefreshButton();
                    return;
                }

                SetProjectTopMost(pinned, false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 置顶绑定开关按钮
        /// </summary>
        private void OnMainPinClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
        {
            try
            {
                // The target is the opposite of the current flag. IsMainWindowPinned is updated
                // only after SetWindowTopmost reports success.
                bool flag = !IsMainWindowPinned;

                DynamicCallSiteCache.CacheEntry entry = null;
                try
                {
                    // The VBE main window handle is used to look up a cached entry. Without an
                    // entry that has an application, there is no context to pass to
                    // SetWindowTopmost.
                    entry = DynamicCallSiteCache.FromHandle(new IntPtr(vbe.MainWindow.HWnd));
                }
                catch { /* VBE可能未完成初始化，忽略错误 */ }
                if (entry == null || !entry.HasApplication())
                {
                    // 窗口尚未就绪，不弹提示，保留上次UI状态
                    try { MainPinButton.State = IsMainWindowPinned ? Microsoft.Office.Core.MsoButtonState.msoButtonDown : Microsoft.Office.Core.MsoButtonState.msoButtonUp; } catch { }
                    return;
                }

                Dictionary<string, object> dictionary = WindowNative2.SetWindowTopmost(entry.Context, flag);
                if (dictionary.ContainsKey(StringTable.dkd(-281345495)) && (dictionary[StringTable.dkd(-281345495)] as bool?) == true)
                {
                    IsMainWindowPinned = flag;
                    try { MainPinButton.State = IsMainWindowPinned ? Microsoft.Office.Core.MsoButtonState.msoButtonDown : Microsoft.Office.Core.MsoButtonState.msoButtonUp; } catch { }
                }
                else
                {
                    if (dictionary.ContainsKey(StringTable.dkd(-281342616)))
                    {
                        string text = dictionary[StringTable.dkd(-281342616)]?.ToString();
                    }
                    // 失败时保持原状态，不改变UI
                    try { MainPinButton.State = IsMainWindowPinned ? Microsoft.Office.Core.MsoButtonState.msoButtonDown : Microsoft.Office.Core.MsoButtonState.msoButtonUp; } catch { }
                }
            }
            catch (Exception)
            {
                // 异常时同样保持原状态
                try { MainPinButton.State = IsMainWindowPinned ? Microsoft.Office.Core.MsoButtonState.msoButtonDown : Microsoft.Office.Core.MsoButtonState.msoButtonUp; } catch { }
            }
        }

        /// <summary>
        /// Each of the four command handlers passes a different CallbackHolder.Default pattern
        /// callback to RunModuleSync, which does the shared work.
        /// </summary>
        private void OnCommandOneClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
        {
            RunModuleSync(CallbackHolder.Default.ReplacePatternOne);
        }

        private void OnCommandTwoClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
        {
            RunModuleSync(CallbackHolder.Default.ReplacePatternTwo);
        }

        private void OnCommandThreeClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
        {
            RunModuleSync(CallbackHolder.Default.ReplacePatternThree);
        }

        /// <summary>
        /// Same as the three handlers above, using the fourth pattern callback.
        /// </summary>
        private void OnCommandFourClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
        {
            RunModuleSync(CallbackHolder.Default.ReplacePatternFour);
        }
    }
}

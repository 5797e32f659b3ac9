using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Core;
using Microsoft.Vbe.Interop;
using Microsoft.Win32;
using quarerix.UserConfig;

namespace quarerix
{
    // Connect's life cycle: the menu, the service start paths, the timer and thread-pool callbacks,
    // the bridge callbacks and the teardown steps that OnConnection/OnDisconnection call.
    public partial class Connect
    {
        private static int unloadReported;

        // ---- Menu ----------------------------------------------------------------------------

        /// <summary>
        /// The add-in's popup on the Tools command bar, with one button per click handler. Leftovers
        /// of an earlier session (RemoveOwnControls' captions) are removed first. The three pin
        /// buttons are kept in their fields, so RefreshButton and the pin clicks update them.
        /// </summary>
        private void BuildMenu()
        {
            CommandBar bar = FindToolsCommandBar();
            if (bar == null)
            {
                LogWriter.WriteLog("BuildMenu: no command bar");
                return;
            }
            RemoveOwnControls(bar);
            addinMenu = (CommandBarPopup)bar.Controls.Add(MsoControlType.msoControlPopup, Type.Missing, Type.Missing, Type.Missing, true);
            addinMenu.Caption = Strings.Get(-281307086);
            AddMenuButton(addinMenu, nameof(HandleOpenButtonClick), HandleOpenButtonClick);
            AddMenuButton(addinMenu, nameof(HandleButtonClick), HandleButtonClick);
            AddMenuButton(addinMenu, nameof(ExportActiveModule), ExportActiveModule);
            AddMenuButton(addinMenu, nameof(ImportModuleFile2), ImportModuleFile2);
            AddMenuButton(addinMenu, nameof(SyncActiveModule), SyncActiveModule);
            AddMenuButton(addinMenu, nameof(ExportModules), ExportModules);
            AddMenuButton(addinMenu, nameof(ExportModulesToFile), ExportModulesToFile);
            AddMenuButton(addinMenu, nameof(OnExportClick), OnExportClick);
            AddMenuButton(addinMenu, nameof(ToggleServer), ToggleServer);
            AddMenuButton(addinMenu, nameof(OnPrimaryCommand), OnPrimaryCommand);
            AddMenuButton(addinMenu, nameof(OnSecondaryCommand), OnSecondaryCommand);
            AddMenuButton(addinMenu, nameof(OnShowConfigClick), OnShowConfigClick);
            AddMenuButton(addinMenu, nameof(OnToggleMouseHoverClick), OnToggleMouseHoverClick);
            AddMenuButton(addinMenu, nameof(PortConfigWindow), (CommandBarButton button, ref bool cancelDefault) =>
            {
                // OK: the new ports are saved and the user chose to restart now.
                if (PortConfigWindow.ShowConfigWindow() == System.Windows.Forms.DialogResult.OK)
                {
                    RestartServices();
                }
            });
            AddMenuButton(addinMenu, nameof(OnConnectClick), OnConnectClick);
            AddMenuButton(addinMenu, nameof(OnDisconnectClick), OnDisconnectClick);
            toggleButton = AddPinButton(Strings.Get(-281297066), OnProjectPinClick);
            OverlayPinButton = AddPinButton(StringTable.dkd(-281281125), OnOverlayPinClick);
            MainPinButton = AddPinButton(nameof(OnMainPinClick), OnMainPinClick);
            AddMenuButton(addinMenu, nameof(OnCommandOneClick), OnCommandOneClick);
            AddMenuButton(addinMenu, nameof(OnCommandTwoClick), OnCommandTwoClick);
            AddMenuButton(addinMenu, nameof(OnCommandThreeClick), OnCommandThreeClick);
            AddMenuButton(addinMenu, nameof(OnCommandFourClick), OnCommandFourClick);
            // OnMenuButtonClick tells its items apart by caption.
            foreach (int captionId in new[] { -281283884, -281283901, -281283910, -281283925, -281283968 })
            {
                AddMenuButton(addinMenu, Strings.Get(captionId), OnMenuButtonClick);
            }
            AddMenuButton(addinMenu, nameof(ShowInfoMessage), ShowInfoMessage);
            RefreshButton();
            RefreshOverlayPinButton();
            // A settings change (saved here or reloaded from disk) refreshes the overlay pin.
            AppSettings.AddSettingsChangedHandler(OnRefreshRequested);
        }

        private CommandBarButton AddPinButton(string caption, _CommandBarButtonEvents_ClickEventHandler handler)
        {
            int before = menuButtons.Count;
            AddMenuButton(addinMenu, caption, handler);
            return menuButtons.Count > before ? menuButtons[menuButtons.Count - 1] : null;
        }

        /// <summary>
        /// Stops the deferred menu attach and disables the menu's buttons, so a click after teardown
        /// reaches nothing; removing them is CleanupTrayButtons' part.
        /// </summary>
        private void TearDown()
        {
            StopRefreshTimer();
            AppSettings.RemoveSettingsChangedHandler(OnRefreshRequested);
            foreach (CommandBarButton button in menuButtons.ToArray())
            {
                try { button.Enabled = false; } catch { }
            }
            menuAttached = false;
        }

        /// <summary>Removes the popup and its buttons when remove is true (the host stays open).</summary>
        private void CleanupTrayButtons(bool remove)
        {
            if (remove)
            {
                RemoveMenu();
            }
            menuButtons.Clear();
            addinMenu = null;
            OverlayPinButton = null;
        }

        /// <summary>After a failed start-up check: removes what an earlier session left on the bar.</summary>
        private void CleanupTrayClickAfterSessionExpired()
        {
            try
            {
                RemoveOwnControls(FindToolsCommandBar());
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog("CleanupTrayClickAfterSessionExpired: " + ex.Message);
            }
        }

        // ---- Start ---------------------------------------------------------------------------

        private Task StartServicesAsync(bool isManualStart, CancellationToken token)
        {
            return new ConnectClosure { Owner = this, IsManualStart = isManualStart, Cancellation = token }.StartServicesAsync();
        }

        /// <summary>
        /// Creates the bridge, then the pipe client (InitializeModules, external host) or the
        /// WebSocket server, the window watcher, and starts them through StartServices (which keeps
        /// the expiry gate), with the heartbeat and watchdog timers.
        /// </summary>
        private async Task RunStartupAsync(CancellationToken token)
        {
            await Task.Yield();
            if (token.IsCancellationRequested || vbe == null || hasInitError)
            {
                return;
            }
            CreateBridge();
            if (ShouldUseExternalHost())
            {
                try
                {
                    InitializeModules();
                }
                catch (ProcessOperationException ex)
                {
                    LogWriter.WriteLog("RunStartupAsync: " + ex.Message);
                }
            }
            if (token.IsCancellationRequested)
            {
                return;
            }
            EnsureStarted();
            if (heartbeatTimer == null)
            {
                StartRecoveryTimer();
            }
            if (guardTimer == null)
            {
                StartWatchdog();
            }
            if (AppSettings.Instance.AutoCheckUpdate)
            {
                StartUpdateCheck();
            }
        }

        /// <summary>Tears the session's services down and starts them again (on the saved ports).</summary>
        private void RestartServices()
        {
            ResetSession(nameof(RestartServices));
            cancelSource = new CancellationTokenSource();
            CancellationToken token = cancelSource.Token;
            Task.Run(() => RunStartupAsync(token));
        }

        /// <summary>
        /// Creates what is missing (module manager, bridge, WebSocket server, window watcher) and
        /// starts the services; a stopped bridge is started again. A bridge made by this call is
        /// only created: the next call starts it (ToggleServer creates, then starts).
        /// </summary>
        private void EnsureStarted()
        {
            if (vbe == null || hasInitError)
            {
                return;
            }
            bool created = Bridge == null;
            CreateBridge();
            if (HostConnection == null)
            {
                HostConnection = new WebSocketBridge();
                SubscribeHandlers();
                HostConnection.Start();
                RefreshProjects();
            }
            if (Monitor == null)
            {
                Monitor = new WindowWatcher(vbe, NotifyModuleOpened, SyncCursorPosition, FlushPendingRequest);
            }
            if (created)
            {
                return;
            }
            if (!Bridge.IsRunning())
            {
                guardArmed = false;
            }
            StartServices();
        }

        private void CreateBridge()
        {
            if (moduleManager == null)
            {
                moduleManager = new VbaModuleManager(vbe);
            }
            if (Bridge != null)
            {
                return;
            }
            Bridge = new global::ComponentExporter(vbe);
            ActionGate.SetHook(Bridge);
            Bridge.SetChangeHandler(ForwardMessage);
            Bridge.SetCanStartCheck(HostIsActive);
            Bridge.SetIsActiveCheck(HostIsReady);
            // The licence channel gates the bridge's work, as InitializeModules wires it.
            Bridge.SetShouldContinue(IsChannelAlive);
            Bridge.SetOnStopped(DisableServices);
            Bridge.SetStartedHandler(RefreshHost);
            Bridge.SetStoppedHandler(ResetHost);
        }

        /// <summary>The watchdog's start path: starts the services once, unless the licence channel
        /// is not alive (RestartServicesIfAlive restarts them then).</summary>
        private bool StartServices2()
        {
            if (guardArmed)
            {
                return true;
            }
            if (vbe == null || hasInitError || !IsChannelAlive())
            {
                return false;
            }
            StartServices();
            return guardArmed;
        }

        private async Task RetryAsync(CancellationToken token, int attempts, int intervalMs)
        {
            for (int attempt = 1; attempt <= attempts && !token.IsCancellationRequested; attempt++)
            {
                try
                {
                    EnsureStarted();
                    if (Bridge != null && Bridge.IsRunning())
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.WriteLog(string.Format("RetryAsync {0}/{1}: {2}", attempt, attempts, ex.Message));
                }
                try
                {
                    await Task.Delay(intervalMs, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        private void OnLoadCompleted()
        {
            ScheduleUpdate();
            RefreshButtonThrottled();
        }

        private void ReportProjectInfo()
        {
            SyncHostSettings();
            RefreshButtonThrottled();
        }

        // ---- Thread-pool and timer callbacks --------------------------------------------------

        private void OnLogStartup(object state)
        {
            try
            {
                LogWriter.WriteLog(string.Format("quarerix {0} on CLR {1}, {2}, pid {3}", AppInfo.GetAssemblyVersion(), Environment.Version, Environment.OSVersion, Process.GetCurrentProcess().Id));
            }
            catch
            {
            }
        }

        private void OnGuardCheck(object state)
        {
            try
            {
                StaleInstanceGuard.CleanStaleInstances();
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog("OnGuardCheck: " + ex.Message);
            }
        }

        /// <summary>Records the VBE main window, which the watchdog and the toasts use.</summary>
        private void OnProcessGuard(object state)
        {
            try
            {
                if (hostWindowHandle == IntPtr.Zero && vbe != null)
                {
                    hostWindowHandle = new IntPtr(vbe.MainWindow.HWnd);
                }
            }
            catch
            {
            }
        }

        private void RunGuardedOperation(object state)
        {
            try
            {
                RunWatchdogCycle();
            }
            catch (Exception ex)
            {
                LogWriter.LogMessage("RunGuardedOperation: " + ex.Message);
            }
        }

        private void MonitorHostState(object state)
        {
            try
            {
                ReattachSessions();
                RefreshButtonThrottled();
            }
            catch
            {
            }
        }

        private static void QueueWorker()
        {
            ThreadPool.QueueUserWorkItem(_ => CleanupTempFiles());
        }

        private static void ReportUnloadOnce()
        {
            if (Interlocked.Exchange(ref unloadReported, 1) == 0)
            {
                LogWriter.LogMessage("add-in unloaded, pid " + Process.GetCurrentProcess().Id);
            }
        }

        private static void ForceGarbageCollection()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>The VBE add-in registrations of this user and this machine, freshly opened.</summary>
        private static IEnumerable<RegistryKey> EnumerateRegistryRoots()
        {
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                foreach (string path in new[] { @"Software\Microsoft\VBA\VBE\6.0\Addins", @"Software\Microsoft\VBA\VBE\6.0\Addins64" })
                {
                    RegistryKey key = null;
                    try
                    {
                        key = hive.OpenSubKey(path);
                    }
                    catch
                    {
                    }
                    if (key != null)
                    {
                        yield return key;
                    }
                }
            }
        }

        // ---- Watchdog ------------------------------------------------------------------------

        /// <summary>Self-unload: a hard one (the host stayed busy) runs with the gate suspended.</summary>
        private void Shutdown(bool hard)
        {
            if (hard)
            {
                ReleaseComLocks();
                ShutdownGuarded();
            }
            else
            {
                ShutdownCore();
            }
        }

        /// <summary>
        /// -1: nothing to watch (no editor); 0: the editor's projects can't be read (the host is
        /// busy, e.g. converting a document); otherwise the number of open projects.
        /// </summary>
        private int ReadHostMode()
        {
            VBE editor = vbe;
            if (editor == null)
            {
                return -1;
            }
            try
            {
                return Math.Max(1, editor.VBProjects.Count);
            }
            catch (COMException)
            {
                return 0;
            }
        }

        /// <summary>The helper process runs (external host).</summary>
        private bool HasHostModule()
        {
            return ShouldUseExternalHost() && IsHostProcessRunning();
        }

        /// <summary>The helper runs but this client still can't reach it.</summary>
        private bool IsHostModuleReady()
        {
            return HasHostModule() && (Host == null || !Host.IsConnected());
        }

        private bool IsHostModuleLoaded()
        {
            return IsHostModuleReady();
        }

        // ---- Bridge callbacks ----------------------------------------------------------------

        /// <summary>The bridge may start while the editor is attached and not unloading.</summary>
        private bool HostIsActive()
        {
            return vbe != null && !isShuttingDown;
        }

        /// <summary>Messages go out while the link has a peer: the pipe host, or a WebSocket client.</summary>
        private bool HostIsReady()
        {
            if (ShouldUseExternalHost())
            {
                return Host != null && Host.IsReadyToSend();
            }
            return HostConnection != null && HostConnection.HasConnections();
        }

        private void RefreshHost()
        {
            SyncHostSettings();
            RefreshButtonThrottled();
        }

        private void ResetHost()
        {
            RefreshButtonThrottled();
        }

        /// <summary>Takes Connect's callbacks off a bridge that is being released.</summary>
        private static void DetachBridge(global::ComponentExporter bridge)
        {
            if (bridge == null)
            {
                return;
            }
            bridge.SetChangeHandler(null);
            bridge.SetCanStartCheck(null);
            bridge.SetIsActiveCheck(null);
            bridge.SetShouldContinue(null);
            bridge.SetOnStopped(null);
            bridge.SetStartedHandler(null);
            bridge.SetStoppedHandler(null);
        }

        /// <summary>A message from the WebSocket server: dispatched now, or queued while the editor
        /// is busy (IsVbeReady), as the heartbeat's ReattachSessions does.</summary>
        private void SubmitRequest(string sender, SyncMessage message)
        {
            if (message == null)
            {
                return;
            }
            if (IsVbeReady())
            {
                Enqueue(message);
                return;
            }
            DispatchMessage(sender, message);
        }
    }
}

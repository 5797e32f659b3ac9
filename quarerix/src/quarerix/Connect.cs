/*
 * Hosts the add-in inside the VBA editor through IDTExtensibility2 and decides at connection time
 * whether to attach its menu at once or to poll, based on registry entries that look like other
 * editor add-ins. Incoming sync messages are queued under messageLock and checked against
 * per-module sequence stamps in fileTimestamps under timestampLock, so that a message older than
 * one already applied can be rejected. Failures on project keys suspend part of that check for a
 * time window kept under failureLock. A toolbar toggle button mirrors the topmost state of an
 * external window, found through a cached handle, the project file name and a cached process id.
 * The static instance is set during OnConnection and read back through GetInstance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Extensibility;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Core;
using Microsoft.Vbe.Interop;
using Microsoft.Win32;
using quarerix.UserConfig;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// Reads a member by name at run time through a C# dynamic call site bound in the context
        /// of Connect, with one argument info for the target, and returns whatever value the member
        /// yields. A new call site is built on every call, so nothing is cached between calls.
        /// </summary>
        private static dynamic GetMemberByName(object target, string memberName)
        {
            var site = CallSite<Func<CallSite, object, object>>.Create(
                Microsoft.CSharp.RuntimeBinder.Binder.GetMember(
                    CSharpBinderFlags.None,
                    memberName,
                    typeof(Connect),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            return site.Target(site, target);
        }

        private static void CollectEntries(object projectsObj, Dictionary<string, object> results)
        {
            // Walks the collection held in the named member and adds every item to results keyed
            // by its Name; a later item with the same name replaces the earlier one.
            foreach (object project in (IEnumerable)GetMemberByName(projectsObj, Strings.Get(-281345361)))
            {
                string name = ((dynamic)project).Name;
                results[name] = project;
                // Items whose name starts with the prefix are still recorded above but are never
                // descended into.
                if (!name.StartsWith("TraeAIAssistant", StringComparison.OrdinalIgnoreCase))
                {
                    var type = ComTypeDocumenter.GetTypeKey(project);
                    // Document-type items recurse into their SubProjects, while standard items
                    // recurse into the item itself, reading the same named member on it.
                    if (type == "vext_ProjectType.vext_pt_Document")
                    {
                        foreach (object subProj in (IEnumerable)((dynamic)project).SubProjects)
                        {
                            CollectEntries(subProj, results);
                        }
                        continue;
                    }
                    if (type == "vext_ProjectType.vext_pt_Standard")
                    {
                        CollectEntries(project, results);
                    }
                }
            }
        }

        private static InvalidOperationException ToServiceException(Exception exception)
        {
            // An exception that is already a ProcessOperationException comes back unchanged.
            // Anything else, null included, is wrapped with fixed text and kept as the inner
            // exception. The third text differs for null and non-null input, and the nullable
            // number is left empty. The return type shows that ProcessOperationException derives
            // from InvalidOperationException.
            return exception as ProcessOperationException ?? new ProcessOperationException(
                Strings.Get(-281300460),
                Strings.Get(-281297424),
                exception == null ? Strings.Get(-281297474) : Strings.Get(-281297449),
                exception,
                default(int?),
                null);
        }

        private static bool IsServiceException(Exception exception)
        {
            return exception is ProcessOperationException;
        }

        private static string FormatWithMessage(string detail, Exception exception)
        {
            // Joins the detail and the exception message with a newline; the exception must not be
            // null.
            return detail + "\n" + exception.Message;
        }

        private static string DescribeError(Exception exception)
        {
            // Prefixes the exception message with fixed text; a null exception throws here.
            return Strings.Get(-281297614) + exception.Message;
        }

        private ProcessOperationException BuildStatus()
        {
            // A missing Host counts as disconnected, so both the title and the detail texts take
            // their disconnected forms.
            bool connected = Host?.IsConnected() ?? false;
            // The exception object is built as a status value and returned, not thrown; it carries
            // the host's last exception, if any, as its inner exception.
            return new ProcessOperationException(
                connected ? Strings.Get(-281297650) : Strings.Get(-281297627),
                Strings.Get(-281297684),
                connected ? Strings.Get(-281297886) : Strings.Get(-281297703),
                Host?.GetLastException(),
                default(int?),
                null);
        }

        private static bool ShouldUseExternalHost()
        {
            return AppSettings.Instance.PrefersExternalServerHost();
        }

        private void Enqueue(SyncMessage message)
        {
            lock (messageLock)
            {
                // pendingItems is shared with the drain and clear methods, and all of them take
                // messageLock.
                pendingItems.Add(message);
            }
        }

        private int GetPendingCount()
        {
            lock (messageLock)
            {
                return pendingItems.Count;
            }
        }

        private List<SyncMessage> DrainPending()
        {
            lock (messageLock)
            {
                // The copy and the Clear run under the same lock, so a message enqueued
                // concurrently lands either in this batch or in the next one and is never dropped
                // in between.
                var drained = new List<SyncMessage>(pendingItems);
                pendingItems.Clear();
                return drained;
            }
        }

        private void ClearPending()
        {
            lock (messageLock)
            {
                pendingItems.Clear();
            }
        }

        private string NormalizeKey(string key)
        {
            // Keys are trimmed and lower-cased with the invariant culture, so "  Module1 " and
            // "MODULE1" share one timestamp entry. Blank input gives null, which callers skip.
            if (!string.IsNullOrWhiteSpace(key))
            {
                return key.Trim().ToLowerInvariant();
            }
            return null;
        }

        private static bool IsProjectKey(string key)
        {
            // Only keys that start with the fixed prefix, after trimming and ignoring case, take
            // part in failure counting.
            return !string.IsNullOrWhiteSpace(key) && key.Trim().StartsWith(Strings.Get(-281296949), StringComparison.OrdinalIgnoreCase);
        }

        private bool IsFailureSuspended()
        {
            lock (failureLock)
            {
                // No recorded failures means no suspension, whatever lastRetryTime holds.
                if (failureCount <= 0)
                {
                    return false;
                }
                // Suspension lasts while the current time has not passed the deadline that the
                // last failure set.
                if (DateTime.UtcNow <= lastRetryTime)
                {
                    return true;
                }
                // Once the window has passed, the counter is reset here, so this check also clears
                // the failure state instead of only reading it.
                failureCount = 0;
                return false;
            }
        }

        private void RecordFailure(string key)
        {
            if (!IsProjectKey(key))
            {
                return;
            }
            lock (failureLock)
            {
                // Every failure both raises the count and moves the deadline to now plus
                // failureWindow, so back-to-back failures keep extending the suspension.
                failureCount++;
                lastRetryTime = DateTime.UtcNow.Add(failureWindow);
            }
        }

        private void RecordSuccess(string key)
        {
            if (!IsProjectKey(key))
            {
                return;
            }
            lock (failureLock)
            {
                // Each success undoes one failure and never goes below zero; for example, three
                // failures and one success leave a count of 2 with the deadline unchanged.
                if (failureCount > 0)
                {
                    failureCount--;
                }
                if (failureCount == 0)
                {
                    // The deadline is cleared only when the count gets back to zero.
                    lastRetryTime = DateTime.MinValue;
                }
            }
        }

        private bool TryFindStaleReason(SyncMessage message, out string reason)
        {
            reason = null;
            // Messages without a sequence number are never treated as stale.
            if (message == null || !message.OpSeq.HasValue)
            {
                return false;
            }
            // While failures suspend checking, only AutoSync messages are tested; other messages
            // pass as not stale.
            if (IsFailureSuspended() && !message.AutoSync)
            {
                return false;
            }
            // ModuleName is preferred over FilePath, and the old name is checked too, so a message
            // about either side of a rename is compared against the higher of the two stamps.
            string key = NormalizeKey(message.ModuleName ?? message.FilePath);
            string oldKey = NormalizeKey(message.OldModuleName ?? message.OldFilePath);
            lock (timestampLock)
            {
                long latest = 0L;
                long keyStamp;
                if (!string.IsNullOrEmpty(key) && fileTimestamps.TryGetValue(key, out keyStamp))
                {
                    latest = Math.Max(latest, keyStamp);
                }
                long oldKeyStamp;
                if (!string.IsNullOrEmpty(oldKey) && fileTimestamps.TryGetValue(oldKey, out oldKeyStamp))
                {
                    latest = Math.Max(latest, oldKeyStamp);
                }
                // The comparison is strict: with a stamp of 10, OpSeq 7 is stale and is reported
                // with 7 and 10, while OpSeq 10 passes.
                if (message.OpSeq.Value < latest)
                {
                    reason = string.Format(Strings.Get(-281296967), message.OpSeq.Value, latest);
                    return true;
                }
            }
            return false;
        }

        private void UpdateVersion(SyncMessage message)
        {
            if (message == null || !message.OpSeq.HasValue)
            {
                return;
            }
            // The same key choice as TryFindStaleReason is used, so the stamps written here are
            // exactly the ones that check reads.
            string key = NormalizeKey(message.ModuleName ?? message.FilePath);
            string oldKey = NormalizeKey(message.OldModuleName ?? message.OldFilePath);
            lock (timestampLock)
            {
                if (!string.IsNullOrEmpty(key))
                {
                    long current;
                    // Stamps only ever rise: a stored 12 stays 12 when a message with OpSeq 9 is
                    // recorded.
                    fileTimestamps[key] = Math.Max(fileTimestamps.TryGetValue(key, out current) ? current : 0L, message.OpSeq.Value);
                }
                if (!string.IsNullOrEmpty(oldKey))
                {
                    long oldCurrent;
                    // The old key gets the same stamp, so after a rename a late message still
                    // using the old name is caught as stale.
                    fileTimestamps[oldKey] = Math.Max(fileTimestamps.TryGetValue(oldKey, out oldCurrent) ? oldCurrent : 0L, message.OpSeq.Value);
                }
            }
        }

        private static string NormalizePath(string path)
        {
            try
            {
                // Blank input gives an empty string instead of going through GetFullPath.
                if (string.IsNullOrWhiteSpace(path))
                {
                    return string.Empty;
                }
                // Produces a comparable form, full path with no trailing separator and lower case;
                // for example "C:\Work\Book.xlsm\" becomes "c:\work\book.xlsm".
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant();
            }
            catch
            {
                // When GetFullPath throws, such as on illegal characters, the raw text is only
                // trimmed and lower-cased, so those two forms may not match each other.
                return (path ?? string.Empty).Trim().ToLowerInvariant();
            }
        }

        private void RefreshButton()
        {
            try
            {
                if (toggleButton == null)
                {
                    return;
                }
                // The pressed state and the caption both follow IsProjectPinned; COM errors from
                // the button are swallowed.
                toggleButton.State = IsProjectPinned ? MsoButtonState.msoButtonDown : MsoButtonState.msoButtonUp;
                toggleButton.Caption = IsProjectPinned ? Strings.Get(-281297103) : Strings.Get(-281297066);
            }
            catch
            {
            }
        }

        private void RefreshButtonThrottled()
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                // Calls that come less than 300 ms after the previous accepted call are dropped.
                if ((now - lastRefreshUtc).TotalMilliseconds < 300d)
                {
                    return;
                }
                // The timestamp is stored before the update runs, so a call that throws still
                // counts toward the throttle.
                lastRefreshUtc = now;
                UpdateWindowState();
            }
            catch
            {
            }
        }

        private void UpdateWindowState()
        {
            try
            {
                if (toggleButton == null)
                {
                    return;
                }
                bool found = false;
                TraeProjectWindowState state = null;
                string error = null;
                string fileName = GetProjectFileName();
                // A cached handle is tried first, and only while its title still matches the
                // project file name.
                if (MainWindowHandle != IntPtr.Zero && WindowInterop.MatchesWindowTitle(MainWindowHandle, fileName))
                {
                    found = WindowInterop.ReadWindowState(MainWindowHandle, out state, out error);
                    if (!found)
                    {
                        // A handle whose state can no longer be read is dropped, so the title
                        // search below runs instead.
                        MainWindowHandle = IntPtr.Zero;
                    }
                }
                else if (MainWindowHandle != IntPtr.Zero && !WindowInterop.MatchesWindowTitle(MainWindowHandle, null))
                {
                    // When the title does not match the file name, the handle is kept only if it
                    // still passes the title check with no name; otherwise it is cleared.
                    MainWindowHandle = IntPtr.Zero;
                }
                if (!found)
                {
                    // The search is limited to the cached process id, or 0 when none is cached or
                    // that process is gone.
                    int processId = FindCachedProcessId();
                    found = WindowInterop.TryGetWindowStateByTitle(fileName, processId, out state, out error);
                }
                // With no window found, the button is disabled, shown unpressed and given its
                // fallback caption, and the pinned flag is cleared.
                if (!found || state == null)
                {
                    IsProjectPinned = false;
                    try
                    {
                        toggleButton.Enabled = false;
                        toggleButton.State = MsoButtonState.msoButtonUp;
                        toggleButton.Caption = Strings.Get(-281297148);
                    }
                    catch
                    {
                    }
                    return;
                }
                // The pinned flag follows the window's TopMost state, and RefreshButton then
                // redraws the caption and the pressed state from it.
                IsProjectPinned = state.TopMost;
                try
                {
                    toggleButton.Enabled = true;
                }
                catch
                {
                }
                RefreshButton();
            }
            catch
            {
            }
        }

        private void ApplyHostMessage(Dictionary<string, object> message)
        {
            try
            {
                if (message == null)
                {
                    return;
                }
                // Only messages whose flag entry is a boxed true are applied; a missing entry or a
                // value of any other type reads as false through the bool? cast.
                if (!message.ContainsKey(Strings.Get(-281345495)) || !(message[Strings.Get(-281345495)] as bool?).GetValueOrDefault())
                {
                    return;
                }
                object handleValue;
                if (message.TryGetValue(Strings.Get(-281297179), out handleValue) && handleValue != null)
                {
                    long handle = 0L;
                    // Handles may arrive as long, int or IntPtr; anything else goes through
                    // Convert.ToInt64, so a string "12345" becomes 12345, and a value that cannot
                    // convert becomes 0.
                    if (handleValue is long longValue)
                    {
                        handle = longValue;
                    }
                    else if (handleValue is int intValue)
                    {
                        handle = intValue;
                    }
                    else if (handleValue is IntPtr pointerValue)
                    {
                        handle = pointerValue.ToInt64();
                    }
                    else
                    {
                        try
                        {
                            handle = Convert.ToInt64(handleValue);
                        }
                        catch
                        {
                            handle = 0L;
                        }
                    }
                    // A zero handle is ignored and leaves the cached handle as it was.
                    if (handle != 0L)
                    {
                        // The handle is cached even when the host is disconnected; only the status
                        // report below needs a connection.
                        MainWindowHandle = new IntPtr(handle);
                        try
                        {
                            if (Host != null && Host.IsConnected())
                            {
                                bool flag = false;
                                object flagValue;
                                if (message.TryGetValue(Strings.Get(-281297176), out flagValue) && flagValue is bool boolValue)
                                {
                                    flag = boolValue;
                                }
                                string label;
                                object labelValue;
                                // A missing or null label is reported as an empty string.
                                if (!message.TryGetValue(Strings.Get(-281297190), out labelValue))
                                {
                                    label = string.Empty;
                                }
                                else
                                {
                                    label = labelValue?.ToString() ?? string.Empty;
                                }
                                string projectFileName = null;
                                try
                                {
                                    projectFileName = GetProjectFileName();
                                }
                                catch
                                {
                                }
                                // A failed lookup of the file name sends null rather than dropping
                                // the report.
                                Host.ReportStatus(handle, flag, label, projectFileName);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private void StartWatcher(string path)
        {
            try
            {
                // Any previous watcher is disposed first, so no more than one exists at a time; a
                // blank path leaves none running.
                if (guard != null)
                {
                    try
                    {
                        guard.Dispose();
                    }
                    catch
                    {
                    }
                    guard = null;
                }
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }
                guard = new WindowStateWatcher(path, 1000, 30000);
                guard.Start();
            }
            catch
            {
            }
        }

        private void SaveWindowState(string key, bool flag)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }
            try
            {
                TraeProjectWindowState state;
                string error;
                // The current window state is stored under the key only when it could be read; a
                // blank key or a failed read stores nothing.
                if (WindowInterop.TryGetWindowState(out state, out error) && state != null)
                {
                    AppSettings.Instance.SetTraeWindowState(key, state, flag);
                }
            }
            catch
            {
            }
        }

        private string GetProjectFileName()
        {
            try
            {
                // projectPath takes precedence; for example "C:\a\Book1.xlsm" gives "Book1.xlsm".
                if (!string.IsNullOrWhiteSpace(projectPath))
                {
                    string fileName = Path.GetFileName(projectPath);
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        return fileName;
                    }
                }
            }
            catch
            {
            }
            try
            {
                // Falls back to the active VB project's file, and returns an empty string when
                // neither source gives a name.
                VBProject activeProject = vbe?.ActiveVBProject;
                string fullName = activeProject?.FileName;
                if (!string.IsNullOrWhiteSpace(fullName))
                {
                    string fileName = Path.GetFileName(fullName);
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        return fileName;
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        private int FindCachedProcessId()
        {
            try
            {
                int processId;
                // Only a positive id cached for ActiveProjectKey is considered.
                if (!string.IsNullOrWhiteSpace(ActiveProjectKey) && ProcessIds.TryGetValue(ActiveProjectKey, out processId) && processId > 0)
                {
                    try
                    {
                        // A process that is still running returns its id; one that has exited
                        // returns 0 but keeps its cache entry.
                        if (!Process.GetProcessById(processId).HasExited)
                        {
                            return processId;
                        }
                    }
                    catch
                    {
                        // GetProcessById throws when no process has that id, and only then is the
                        // stale entry removed.
                        ProcessIds.Remove(ActiveProjectKey);
                    }
                }
            }
            catch
            {
            }
            return 0;
        }

        internal static Connect GetInstance()
        {
            // Set from OnConnection, so this returns null before the first connection.
            return instance;
        }

        private static void SetInstance(Connect connect)
        {
            instance = connect;
        }

        internal VbaModuleManager GetModuleManager()
        {
            return moduleManager;
        }

        internal object ComHandle
        {
            get
            {
                // Exposes the stored COM object, which ReleaseComObject sets to null.
                return SavedResult;
            }
        }

        internal string GetStatusText()
        {
            // Gives three texts: not initialized, initialized but disconnected (a missing Host
            // counts as disconnected), and connected.
            if (isInitialized)
            {
                if (!(Host?.IsConnected() ?? false))
                {
                    return Strings.Get(-281297202);
                }
                return Strings.Get(-281297223);
            }
            return Strings.Get(-281297259);
        }

        internal string GetProjectPath()
        {
            return projectPath;
        }

        internal void ReleaseComObject()
        {
            try
            {
                // The path is read before release, so the cache entry for that same path is
                // removed afterwards.
                string path = projectPath;
                if (SavedResult != null)
                {
                    try
                    {
                        // A public static Marshal method, chosen by name through reflection, is
                        // called on the stored object; its failure is ignored and the reference is
                        // cleared anyway.
                        typeof(Marshal).InvokeMember(
                            Strings.Get(-281297274),
                            BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static,
                            null,
                            null,
                            new[] { SavedResult });
                    }
                    catch
                    {
                    }
                    SavedResult = null;
                }
                if (!string.IsNullOrEmpty(path))
                {
                    try
                    {
                        DynamicCallSiteCache.RemoveEntry(path);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            accessGate.ExtendDeadline(30000);
            DynamicCallSiteCache.EnableCache();
            try
            {
                var pid = Process.GetCurrentProcess().Id;
                LogWriter.WriteLog(string.Format(Strings.Get(-281297295), pid, connectMode));
                var startupStopwatch = Stopwatch.StartNew();

                // In a CAD host the add-in stops right here when the setting says so, and a
                // setting that cannot be read is treated as disabled.
                if (PlatformInfo.IsCadHost())
                {
                    LogWriter.WriteLog(Strings.Get(-281297386));
                    bool disableInCad;
                    try
                    {
                        disableInCad = AppSettings.Instance.DisableInCad;
                    }
                    catch
                    {
                        disableInCad = true;
                    }
                    if (disableInCad)
                    {
                        return;
                    }
                }

                // Another host detected in the registry skips registration, the startup background
                // work, the location record, the helper file and the manifest check.
                bool otherHostPresent = HasRunningHost();
                if (otherHostPresent)
                {
                    LogWriter.WriteLog(Strings.Get(-281298477));
                }

                if (!otherHostPresent)
                {
                    StaleInstanceGuard.RegisterCurrent();
                    ThreadPool.QueueUserWorkItem(OnLogStartup);
                    ThreadPool.QueueUserWorkItem(OnGuardCheck);
                }

                isShuttingDown = false;

                vbe = (VBE)application;
                addIn = (AddIn)addInInst;

                SetInstance(this);

                if (!otherHostPresent)
                {
                    LocationRecorder.RecordAssemblyLocation();
                }

                if (!otherHostPresent)
                {
                    try
                    {
                        EnsureHelperFile(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                        ManifestVerifier.VerifyManifest();
                    }
                    catch (Exception ex)
                    {
                        // A setup failure records its message and disarms the guard, and the code
                        // below then cleans up and returns before any menu is attached.
                        hasInitError = true;
                        initErrorMessage = ex.Message;
                        guardArmed = false;
                    }
                }

                if (hasInitError)
                {
                    CleanupTrayClickAfterSessionExpired();
                    LogWriter.WriteLog(Strings.Get(-281298568));
                    return;
                }

                if (otherHostPresent)
                {
                    LogWriter.WriteLog(Strings.Get(-281298643));
                }

                // The registry is checked a second time, so a host that appeared during setup
                // still defers the menu to the refresh timer.
                bool deferAutoStart = otherHostPresent || HasRunningHost();
                // isManualStart is handed to StartServicesAsync and is true when another host was
                // seen or the defer setting applies.
                bool isManualStart = otherHostPresent || ShouldDeferStart();
                if (deferAutoStart)
                {
                    StartRefreshTimer(GetPollInterval());
                    LogWriter.WriteLog(Strings.Get(-281298744));
                }
                else
                {
                    var injectionStopwatch = LogWriter.StartTimer("VBE menu injection");
                    AttachMenu();
                    LogWriter.LogElapsed("VBE menu injection", injectionStopwatch, null);
                }

                ThreadPool.QueueUserWorkItem(OnProcessGuard);

                // Any earlier startup still running is cancelled before a new token is issued, so
                // a reconnect does not leave two startups running.
                cancelSource?.Cancel();
                cancelSource = new CancellationTokenSource();
                var startupToken = cancelSource.Token;
                Task.Run(() => StartServicesAsync(isManualStart, startupToken));

                startupStopwatch.Stop();
                LogWriter.WriteLog(string.Format(Strings.Get(-281298894), startupStopwatch.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                // Any startup exception is logged and shown in a message box rather than passed
                // back to the editor.
                LogWriter.WriteLog("VBE Add-in 启动错误: " + ex.Message);
                MessageBox.Show("VBE Add-in 启动错误: " + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static int GetLoadDelay()
        {
            bool hasConflict = HasConflictingKey();
            int conflictCount = CountConflictingKeys();
            // The direct marker takes precedence: it gives 4500; with no marker but counted
            // entries it gives 6000; with neither it stays at 3000.
            int delay = 3000;
            if (hasConflict)
            {
                delay = 4500;
            }
            else if (conflictCount > 0)
            {
                delay = 6000;
            }
            LogWriter.WriteLog(string.Format(Strings.Get(-281298044), hasConflict, conflictCount, delay));
            return delay;
        }

        private static int GetPollInterval()
        {
            bool hasConflict = HasConflictingKey();
            int conflictCount = CountConflictingKeys();
            // Picked in the same order as the load delay: 1200 for a direct marker, 1800 for
            // counted entries only, and 800 otherwise.
            int interval = 800;
            if (hasConflict)
            {
                interval = 1200;
            }
            else if (conflictCount > 0)
            {
                interval = 1800;
            }
            LogWriter.WriteLog(string.Format(Strings.Get(-281298143), interval, hasConflict, conflictCount));
            return interval;
        }

        private static bool HasRunningHost()
        {
            try
            {
                // Registry access errors count as no other host.
                return HasConflictingKey() || CountConflictingKeys() > 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool ShouldDeferStart()
        {
            try
            {
                // Deferral applies only when the setting is enabled; then either kind of registry
                // hit defers.
                if (!AppSettings.Instance.DeferAutoStartWithOtherVbeAddins)
                {
                    return false;
                }
                if (HasConflictingKey())
                {
                    return true;
                }
                return CountConflictingKeys() > 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool HasConflictingKey()
        {
            // Each enumerated root is disposed by HasConflictingEntry; the loop stops at the first
            // hit.
            foreach (RegistryKey root in EnumerateRegistryRoots())
            {
                if (HasConflictingEntry(root))
                {
                    return true;
                }
            }
            return false;
        }

        private static int CountConflictingKeys()
        {
            int count = 0;
            foreach (RegistryKey root in EnumerateRegistryRoots())
            {
                // Adds up the matching subkeys under every root.
                count += CountSubKeyMatches(root);
            }
            return count;
        }

        private static int CountSubKeyMatches(RegistryKey root)
        {
            int count = 0;
            try
            {
                // The root is disposed here, so callers must not use it afterwards; a null root
                // counts 0.
                using (root)
                {
                    if (root == null)
                    {
                        return 0;
                    }
                    foreach (string subKeyName in root.GetSubKeyNames())
                    {
                        // The subkey name alone is checked first, so excluded entries are skipped
                        // without opening them.
                        if (IsExcludedEntry(subKeyName, null, null))
                        {
                            continue;
                        }
                        using (RegistryKey subKey = root.OpenSubKey(subKeyName))
                        {
                            if (subKey == null || !HasBlockingFlag(subKey))
                            {
                                continue;
                            }
                            // Missing values become empty strings before the second exclusion
                            // check.
                            string firstValue = Convert.ToString(subKey.GetValue(Strings.Get(-281298242)) ?? string.Empty);
                            string secondValue = Convert.ToString(subKey.GetValue(Strings.Get(-281298259)) ?? string.Empty);
                            if (IsExcludedEntry(subKeyName, firstValue, secondValue))
                            {
                                continue;
                            }
                            // A subkey counts only when it has a blocking flag and neither its
                            // name nor its two values hit an exclusion marker.
                            count++;
                        }
                    }
                }
            }
            catch
            {
            }
            // An exception stops the scan and returns the count reached so far.
            return count;
        }

        private static bool HasBlockingFlag(RegistryKey key)
        {
            try
            {
                object value = key.GetValue(Strings.Get(-281298277));
                int flag;
                // The flag may be stored as an integer or as text: "3" parses and matches, while
                // "1", text that does not parse, or a missing value gives false.
                if (value is int intValue)
                {
                    flag = intValue;
                }
                else if (value == null || !int.TryParse(Convert.ToString(value), out flag))
                {
                    return false;
                }
                return flag == 2 || flag == 3 || flag == 9;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsExcludedEntry(string name, string firstValue, string secondValue)
        {
            // Name and values are joined with a separator, and null values add nothing; a hit on
            // either marker anywhere in the joined text, ignoring case, excludes the entry.
            string combined = name + Strings.Get(-281330820) + firstValue + Strings.Get(-281330820) + secondValue;
            return combined.IndexOf(Strings.Get(-281298314), StringComparison.OrdinalIgnoreCase) >= 0
                || combined.IndexOf(Strings.Get(-281298312), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool WaitForReady(int timeoutMs)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Polls every 100 ms until the timeout; a zero or negative timeout comes down to the
            // single check after the loop.
            while (stopwatch.ElapsedMilliseconds < timeoutMs)
            {
                if (IsHostProcessRunning())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            // The last check after the loop catches a host that starts right at the deadline.
            return IsHostProcessRunning();
        }

        private static bool HasConflictingEntry(RegistryKey root)
        {
            try
            {
                using (root)
                {
                    if (root == null)
                    {
                        return false;
                    }
                    foreach (string subKeyName in root.GetSubKeyNames())
                    {
                        // A name hit returns true without opening the subkey.
                        if (subKeyName.IndexOf(Strings.Get(-281298325), StringComparison.OrdinalIgnoreCase) >= 0
                            || subKeyName.IndexOf(Strings.Get(-281298366), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                        using (RegistryKey subKey = root.OpenSubKey(subKeyName))
                        {
                            string firstValue = Convert.ToString(subKey?.GetValue(Strings.Get(-281298242)) ?? string.Empty);
                            string secondValue = Convert.ToString(subKey?.GetValue(Strings.Get(-281298259)) ?? string.Empty);
                            // The two values are searched for three markers, one more than the
                            // name check uses.
                            string combined = firstValue + Strings.Get(-281330820) + secondValue;
                            if (combined.IndexOf(Strings.Get(-281298325), StringComparison.OrdinalIgnoreCase) >= 0
                                || combined.IndexOf(Strings.Get(-281298366), StringComparison.OrdinalIgnoreCase) >= 0
                                || combined.IndexOf(Strings.Get(-281298369), StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        private void ScheduleUpdate()
        {
            // Nothing is scheduled before the editor object is set or after a setup error.
            if (vbe == null || hasInitError)
            {
                return;
            }
            try
            {
                // ReportProjectInfo goes to ActionGate.Execute, and exceptions thrown from that
                // call are ignored.
                ActionGate.Execute(new Action(ReportProjectInfo));
            }
            catch (Exception)
            {
            }
        }
    }
}

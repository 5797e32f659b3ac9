/*
 * Manages the add-in's link to an external host process and routes the messages that the host
 * sends back. StartServices builds a BridgeClient, wires the Bridge callbacks and starts
 * monitoring. StopServices cancels background work, sends a disconnect notice if a session is
 * active, and stops the host pieces, but keeps Bridge and Monitor for a later restart.
 * ResetSession goes further and releases and nulls all shared state. Host JSON enters
 * HandleJsonMessage, which answers a path-match query, unpacks a SyncMessage for DispatchMessage,
 * or selects a VBA project through HandleProjectLookup. The guardArmed flag ties these together:
 * StartServices does its setup only while the flag is false, and both stop paths clear it.
 */
namespace quarerix
{
    using System;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using System.Threading;
    using System.Linq.Expressions;
    using Extensibility;
    using Microsoft.Vbe.Interop;
    using Microsoft.CSharp.RuntimeBinder;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public partial class Connect
    {
        /// <summary>
        /// The token is cancelled first so background tasks quit, and the disconnect notice goes
        /// out before Bridge is suspended. Host is disposed and nulled, so the next StartServices
        /// builds a fresh client, while Bridge and Monitor are only stopped and keep their
        /// references. Any exception is swallowed, so a caller never sees a teardown failure.
        /// </summary>
        public void StopServices()
        {
            try
            {
                cancelSource?.Cancel();
                // Clearing the flag lets the next StartServices call run its setup block again.
                guardArmed = false;
                string projectKey = Bridge?.GetProjectKey();
                // The disconnect notice is sent only when Bridge returns a non-empty project key
                // and a session is active.
                if (!string.IsNullOrEmpty(projectKey) && HasActiveSession())
                {
                    ForwardMessage(SyncMessage.BuildDisconnectMessage(projectKey));
                }
                Bridge?.Suspend();
                HostConnection?.Stop();
                Host?.Dispose();
                Host = null;
                Monitor?.Stop();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// An init error makes this a no-op, and an expired gate turns the call into StopServices.
        /// While guardArmed is true, repeated calls do nothing until a stop or reset clears the
        /// flag.
        /// </summary>
        public void StartServices()
        {
            try
            {
                if (this.hasInitError)
                {
                    return;
                }
                if (ExpiryGate.IsExpired())
                {
                    this.StopServices();
                    return;
                }
                if (!guardArmed)
                {
                    guardArmed = true;
                    // A client is built only when none exists and the host process is running. If
                    // building it throws, the error is swallowed, yet Bridge monitoring, Monitor
                    // and the background task below still start.
                    if (Host == null && IsHostProcessRunning())
                    {
                        try
                        {
                            int processId = global::System.Diagnostics.Process.GetCurrentProcess().Id;
                            string processName = Process.GetCurrentProcess().ProcessName.ToLowerInvariant();
                            Host = new BridgeClient(vbe, processId, processName, Strings.dkd(-281305017), hostWindowHandle.ToInt64(), projectPath);
                            // Incoming JSON is routed to HandleJsonMessage, and the handler is
                            // attached before Host.Start is called.
                            Host.AddMessageHandler(HandleJsonMessage);
                            if (Bridge != null)
                            {
                                // Local changes are pushed through ForwardMessage, and the Bridge
                                // can query host state and report its own start and stop through
                                // these callbacks.
                                Bridge.SetChangeHandler(ForwardMessage);
                                Bridge.SetCanStartCheck(HostIsActive);
                                Bridge.SetIsActiveCheck(HostIsReady);
                                Bridge.SetStartedHandler(RefreshHost);
                                Bridge.SetStoppedHandler(ResetHost);
                            }
                            Host.Start();
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                    Bridge?.StartMonitoring();
                    Monitor?.Start();
                    QueueBackgroundTask();
                }
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Each resource is released in its own try block, so one failing release does not stop the
        /// rest, and finally blocks null each field even when its release throws. At the end
        /// isInitialized is false, so initialization has to run again before the services are
        /// usable.
        /// </summary>
        private void ResetSession(string reason)
        {
            LogWriter.LogMessage(Strings.dkd(-281289450) + reason);
            try
            {
                cancelSource?.Cancel();
                StopRecoveryTimer();
                heartbeatTimer = null;
                StopWatchdog();
                guardTimer = null;
                try
                {
                    Monitor?.Stop();
                    Monitor?.Release();
                }
                catch (System.Exception monitorError)
                {
                    LogWriter.LogMessage(Strings.dkd(-281289545) + monitorError.Message);
                }
                finally
                {
                    Monitor = null;
                }
                if (Bridge != null)
                {
                    try
                    {
                        // The bridge is detached before ReleaseAll, and detach errors are ignored
                        // so that the release still runs.
                        DetachBridge(Bridge);
                    }
                    catch { }
                    try
                    {
                        Bridge.ReleaseAll();
                    }
                    catch (System.Exception bridgeError)
                    {
                        LogWriter.LogMessage(Strings.dkd(-281289596) + bridgeError.Message);
                    }
                    finally
                    {
                        Bridge = null;
                        // The ActionGate hook is cleared in the same finally as Bridge, so it is
                        // cleared even if ReleaseAll throws.
                        ActionGate.SetHook(null);
                    }
                }
                try
                {
                    Host?.Dispose();
                }
                catch { }
                finally
                {
                    Host = null;
                }
                try
                {
                    HostConnection?.Stop();
                }
                catch { }
                finally
                {
                    HostConnection = null;
                }
                try
                {
                    CleanupService.DropHeldLayout();
                }
                catch { }
                if (guard != null)
                {
                    try
                    {
                        guard.Dispose();
                    }
                    catch { }
                    finally
                    {
                        guard = null;
                    }
                }
                if (SavedResult != null)
                {
                    SavedResult = null;
                }
                HostProjectPath = null;
                projectPath = null;
                moduleManager = null;
                // Each collection is cleared under its own lock object, one lock per collection.
                lock (messageLock)
                {
                    pendingItems.Clear();
                }
                lock (timestampLock)
                {
                    fileTimestamps.Clear();
                }
                lock (failureLock)
                {
                    // The failure count and last retry time are reset together under failureLock,
                    // back to zero and DateTime.MinValue.
                    this.failureCount = 0;
                    this.lastRetryTime = DateTime.MinValue;
                }
                try
                {
                    DynamicCallSiteCache.FlushAll();
                }
                catch (System.Exception flushError)
                {
                    LogWriter.LogMessage(Strings.dkd(-281289631) + flushError.Message);
                }
                isInitialized = false;
                this.guardArmed = false;
                // The collection is forced only after every reference above has been dropped.
                ForceGarbageCollection();
                LogWriter.LogMessage(Strings.dkd(-281289673));
            }
            catch (System.Exception error)
            {
                LogWriter.LogMessage(Strings.dkd(-281288728) + error.GetType().Name + Strings.dkd(-281329765) + error.Message);
            }
        }
        /// <summary>
        /// The health check is installed only when the built-in host connection is in use and
        /// exists.
        /// </summary>
        private void RefreshProjects()
        {
            if (ShouldUseExternalHost() || HostConnection == null)
            {
                return;
            }
            HostConnection.SetClientHealthCheck(MatchProjectPath);
        }
        /// <summary>
        /// A client passes only if its name resolves to an open project through moduleManager. A
        /// blank id, a missing connection or manager, an empty name, or any exception gives false.
        /// </summary>
        private bool MatchProjectPath(string clientId)
        {
            if (string.IsNullOrEmpty(clientId) || HostConnection == null || moduleManager == null)
            {
                return false;
            }
            string clientName;
            try
            {
                clientName = HostConnection.GetClientName(clientId);
            }
            catch
            {
                return false;
            }
            if (string.IsNullOrEmpty(clientName))
            {
                return false;
            }
            try
            {
                return moduleManager.FindProjectByPath(clientName) != null;
            }
            catch
            {
                return false;
            }
        }
        private void SubscribeHandlers()
        {
            if (HostConnection == null)
            {
                return;
            }
            // Listeners are cleared first so that repeated calls do not register the same handlers
            // twice.
            HostConnection.ClearListeners();
            HostConnection.AddMessageListener(CallbackHolder.Default.OnStatusChanged);
            HostConnection.AddMessageListener(SubmitRequest);
        }
        /// <summary>
        /// Any exception thrown by a handler becomes a failed sync response to the sender, carrying
        /// the error text. Message types not listed fall through with no action.
        /// </summary>
        private void DispatchMessage(string sender, SyncMessage message)
        {
            try
            {
                switch (message.MessageType)
                {
                    case SyncMessageType.CONNECT:
                        ConnectProject(message);
                        break;
                    case SyncMessageType.SYNC_REQUEST:
                        RunCommand(message);
                        break;
                    case SyncMessageType.CONFLICT_RESOLVE:
                        DoNothing(message);
                        break;
                    case SyncMessageType.EXPORT_REQUEST:
                        RunGuardedAction(message);
                        break;
                    case SyncMessageType.FILE_OPERATION:
                        HandleCommand(message);
                        break;
                    case SyncMessageType.MODULE_SELECT:
                        SyncModuleState(message);
                        break;
                    case SyncMessageType.RUN_MACRO:
                        RunMacro(message);
                        break;
                    case SyncMessageType.GET_SELECTION_PROMPT:
                        ListModules(message);
                        break;
                    case SyncMessageType.CHECK_MODULE_EXISTS:
                        HasModule(message);
                        break;
                    case SyncMessageType.GET_MODULE_LIST:
                        CollectModuleInfo(message);
                        break;
                    case SyncMessageType.GET_MODULE_CONTENT:
                        RunLookup(message);
                        break;
                    // SYNC_START calls RecordFailure with the message text and puts Bridge on
                    // hold. The matching SYNC_END below calls RecordSuccess and releases the hold.
                    case SyncMessageType.SYNC_START:
                        RecordFailure(message.Message);
                        Bridge?.BeginHold();
                        break;
                    case SyncMessageType.SYNC_END:
                        RecordSuccess(message.Message);
                        Bridge?.EndHold();
                        break;
                    // --- ACK / 响应类型 host 无需处理 ---
                    case SyncMessageType.CONFIRM:
                    case SyncMessageType.SYNC_RESPONSE:
                    case SyncMessageType.CONFLICT_DETECT:
                    case SyncMessageType.STATUS_UPDATE:
                    case SyncMessageType.HEARTBEAT:
                    case SyncMessageType.DISCONNECT:
                    case SyncMessageType.EXPORT_RESPONSE:
                    case SyncMessageType.EXPORT_START:
                    case SyncMessageType.EXPORT_END:
                    case SyncMessageType.FILE_OPERATION_RESPONSE:
                    case SyncMessageType.MODULE_REQUEST:
                    case SyncMessageType.RUN_MACRO_RESPONSE:
                    case SyncMessageType.SELECTION_PROMPT_RESPONSE:
                    case SyncMessageType.CHECK_MODULE_EXISTS_RESPONSE:
                        break;
                }
            }
            catch (System.Exception error)
            {
                ForwardMessage(SyncMessage.BuildSyncResponseMessage(sender, false, error.Message));
            }
        }
        /// <summary>
        /// The type field is read with a null fallback to an empty string, which matches no branch.
        /// Unknown types are ignored and all errors are swallowed.
        /// </summary>
        private void HandleJsonMessage(JObject json)
        {
            try
            {
                string type = json.Value<string>(Strings.dkd(-281301830)) ?? string.Empty;
                if (type == Strings.dkd(-281288823))
                {
                    string requestedPath = json.Value<string>(Strings.dkd(-281288850));
                    string currentPath = Bridge?.GetProjectPath();
                    // A blank current path never matches. On a match the exporter is marked for
                    // shutdown, and in every case the boolean result goes back to the host keyed
                    // by another field of the same JSON.
                    bool matched = !string.IsNullOrWhiteSpace(currentPath) && PathResolver.ArePathsEquivalent(currentPath, requestedPath);
                    if (matched)
                    {
                        ComponentExporter.MarkShutdown();
                    }
                    Host?.SendResult(json.Value<string>(Strings.dkd(-281301870)), new AcceptedValue<bool>(matched), null);
                }
                else if (type == Strings.dkd(-281288879))
                {
                    string payload = json.Value<string>(Strings.dkd(-281288908));
                    if (string.IsNullOrEmpty(payload))
                    {
                        return;
                    }
                    // An empty payload, or one that FromJson returns as null, is dropped silently.
                    // ProjectId is passed as the sender, so error responses go back to that
                    // project.
                    SyncMessage message = SyncMessage.FromJson(payload);
                    if (message == null)
                    {
                        return;
                    }
                    DispatchMessage(message.ProjectId, message);
                }
                else if (type == Strings.dkd(-281288922))
                {
                    HandleProjectLookup(json);
                }
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// The hash check is optional: when an expected hash is given, it must equal the hash of
        /// the path, ignoring case. A blank hash skips the check.
        /// </summary>
        private void HandleProjectLookup(JObject json)
        {
            string path = json != null ? json.Value<string>(Strings.dkd(-281344763)) : null;
            string expectedHash = json != null ? json.Value<string>(Strings.dkd(-281306314)) : null;
            if (string.IsNullOrWhiteSpace(path) || Host == null)
            {
                return;
            }
            string pathHash = WebSocketBridge.ComputeHash(path);
            if (!string.IsNullOrWhiteSpace(expectedHash) && !string.Equals(expectedHash, pathHash, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            object matchedProject = null;
            string matchedPath = null;
            try
            {
                // Projects are enumerated through dynamic COM calls, and the first one whose file
                // name is equivalent to the requested path wins. A project whose file name cannot
                // be read is skipped, and a failure of the enumeration itself aborts with no state
                // change.
                foreach (dynamic project in ((dynamic)vbe).VBProjects)
                {
                    string fileName = null;
                    try
                    {
                        fileName = GetProjectFileName(project);
                    }
                    catch
                    {
                    }
                    if (!string.IsNullOrWhiteSpace(fileName) && PathResolver.ArePathsEquivalent(fileName, path))
                    {
                        matchedProject = project;
                        // The trimmed file name is used, or the untrimmed one if trimming returns
                        // null.
                        matchedPath = PathResolver.TrimAfterKnownExtension(fileName) ?? fileName;
                        break;
                    }
                }
            }
            catch (System.Exception)
            {
                return;
            }
            if (matchedProject == null)
            {
                return;
            }
            // State changes only after a match. The project, its path and the hash of that stored
            // path (not of the requested path) are updated together before the host is told.
            SavedResult = matchedProject;
            projectPath = matchedPath ?? PathResolver.TrimAfterKnownExtension(path) ?? path;
            HostProjectPath = WebSocketBridge.ComputeHash(projectPath);
            Host.SetActiveProject(projectPath, HostProjectPath, IsOverlayPinEnabled(), null);
        }
    }
}

/*
 * Runs a Fleck WebSocket server that VBA clients connect to, and keeps a registry of their sockets
 * keyed by the ProjectId each client sends in its CONNECT message, along with the workbook path it
 * reports. Outgoing messages are routed by their ProjectId to that socket, or to the first
 * registered socket when there is no match. A background loop sends a heartbeat to each registered
 * client at a configured interval. Incoming text is parsed as SyncMessage: CONNECT and DISCONNECT
 * update the registry and the overall status, sync responses complete a pending RequestSync call,
 * and every other parsed message, including CONNECT and DISCONNECT, is passed to subscribers. One
 * lock guards both dictionaries, and static helpers turn canonicalized paths into MD5 hex keys and
 * read syncVBE_bond.json.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fleck;
using Newtonsoft.Json;

namespace quarerix
{
    /// <summary>
    /// 插件 WebSocket 服务器（等待连接模式）
    /// 创建WebSocket服务器等待VBA客户端连接
    /// </summary>
    internal sealed class WebSocketBridge
    {
        // WebSocket 服务器
        private WebSocketServer _server;
        /// <summary>
        /// Set only by Start and Stop, and used to make repeated Start or Stop calls do nothing.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// A new source is created on each Start; Stop cancels it, which ends the heartbeat loop.
        /// </summary>
        private CancellationTokenSource _heartbeatCts;

        // 客户端连接管理
        private readonly Dictionary<string, IWebSocketConnection> _connections = new Dictionary<string, IWebSocketConnection>();
        /// <summary>
        /// Holds the workbook path each client reported in CONNECT, under the same key as
        /// _connections, and is removed together with it.
        /// </summary>
        private readonly Dictionary<string, string> _clientPaths = new Dictionary<string, string>();
        /// <summary>
        /// Guards _connections and _clientPaths; sends in SendMessage and SendHeartbeats also
        /// happen while holding it.
        /// </summary>
        private readonly object _lock = new object();

        // 配置
        private string _host;
        /// <summary>
        /// Comes from SettingsService, or is 18765 when loading throws.
        /// </summary>
        private int _port;
        private int _heartbeatSendInterval;
        /// <summary>
        /// Loaded from Listener.HeartbeatMissingTimeout with a default of 10; the heartbeat loop
        /// here reads only the send interval.
        /// </summary>
        private int _heartbeatMissingTimeout;

        // 状态管理
        private ConnectionStatus _status;

        /// <summary>
        /// Host, port and heartbeat settings are loaded here because Start reads them to build the
        /// listen URL.
        /// </summary>
        public WebSocketBridge()
        {
            LoadConfig();
        }

        // 事件
        private Action<ConnectionStatus> _statusChanged;
        /// <summary>
        /// Receives the message's ProjectId and the parsed message, and is invoked outside the
        /// lock.
        /// </summary>
        private Action<string, SyncMessage> _messageReceived;
        /// <summary>
        /// Maps a RequestId to the task that RequestSync waits on; the entry is removed by
        /// whichever of HandleSyncResponse or the timeout path gets to it first.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<BuildOptions>> _pendingRequests = new ConcurrentDictionary<string, TaskCompletionSource<BuildOptions>>();
        /// <summary>
        /// When set, it is called per client key during heartbeats, and a true result reports that
        /// client as Transferring.
        /// </summary>
        private Func<string, bool> _clientHealthCheck;

        /// <summary>
        /// 订阅 WebSocket 连接状态变化事件（支持多订阅者）
        /// </summary>
        public void AddMessageListener(Action<ConnectionStatus> listener)
        {
            // A lock-free update: combine the listener with the snapshot, then publish it only if
            // the field still holds that snapshot, and otherwise retry with the newer value so
            // that concurrent subscribers are not lost.
            Action<ConnectionStatus> current = _statusChanged;
            Action<ConnectionStatus> previous;
            do
            {
                previous = current;
                var combined = (Action<ConnectionStatus>)Delegate.Combine(previous, listener);
                current = Interlocked.CompareExchange(ref _statusChanged, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// 取消订阅 WebSocket 连接状态变化事件
        /// </summary>
        public void RemoveMessageListener(Action<ConnectionStatus> listener)
        {
            Action<ConnectionStatus> current = _statusChanged;
            Action<ConnectionStatus> previous;
            do
            {
                previous = current;
                // Delegate.Remove returns the list unchanged when the listener is absent and
                // removes only its last occurrence, so a listener added twice must be removed
                // twice.
                var remaining = (Action<ConnectionStatus>)Delegate.Remove(previous, listener);
                current = Interlocked.CompareExchange(ref _statusChanged, remaining, previous);
            } while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// 订阅 WebSocket 消息事件（支持多订阅者）
        /// </summary>
        public void AddMessageListener(Action<string, SyncMessage> listener)
        {
            // Same compare-and-swap retry as the status overload, applied to the message delegate.
            Action<string, SyncMessage> current = _messageReceived;
            Action<string, SyncMessage> previous;
            do
            {
                previous = current;
                var combined = (Action<string, SyncMessage>)Delegate.Combine(previous, listener);
                current = Interlocked.CompareExchange(ref _messageReceived, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// 取消订阅 WebSocket 消息事件
        /// </summary>
        public void RemoveMessageListener(Action<string, SyncMessage> listener)
        {
            Action<string, SyncMessage> current = _messageReceived;
            Action<string, SyncMessage> previous;
            do
            {
                previous = current;
                var remaining = (Action<string, SyncMessage>)Delegate.Remove(previous, listener);
                current = Interlocked.CompareExchange(ref _messageReceived, remaining, previous);
            } while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// 清空所有订阅（用于停止时清理）
        /// </summary>
        public void ClearListeners()
        {
            // Plain assignments, unlike the compare-and-swap loops used for adding and removing.
            _statusChanged = null;
            _messageReceived = null;
        }

        public void SetClientHealthCheck(Func<string, bool> healthCheck) => _clientHealthCheck = healthCheck;

        /// <summary>
        /// 即时推送某主机的连接状态（不等心跳周期）
        /// </summary>
        /// <param name="hostFile">目标主机文档名</param>
        /// <param name="status">连接状态枚举</param>
        /// <param name="message">附带消息</param>
        public void SendStatusUpdate(string hostFile, ConnectionStatus status, string message)
        {
            // Without a host key, SendMessage would fall back to the first connection, so the
            // update is skipped instead.
            if (string.IsNullOrEmpty(hostFile))
                return;
            try
            {
                var msg = new SyncMessage
                {
                    MessageType = SyncMessageType.STATUS_UPDATE,
                    ProjectId = hostFile,
                    ConnectionStatus = status,
                    Message = message ?? string.Empty,
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                // Routed by ProjectId; if hostFile is not registered, the update goes to the first
                // connection, and with no connections it is dropped.
                SendMessage(msg);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 获取当前连接状态
        /// </summary>
        public ConnectionStatus GetConnectionStatus() => _status;

        /// <summary>
        /// 更新连接状态并触发事件
        /// </summary>
        private void SetStatus(ConnectionStatus newStatus)
        {
            // Listeners fire only on a real change; for example, a second CONNECT while already
            // Connected raises no event.
            if (_status != newStatus)
            {
                _status = newStatus;
                _statusChanged?.Invoke(newStatus);
            }
        }

        /// <summary>
        /// 是否有客户端连接
        /// </summary>
        public bool HasConnections() => _connections.Count > 0;

        /// <summary>
        /// 服务器是否正在运行
        /// </summary>
        public bool IsRunning() => _isRunning;

        /// <summary>
        /// 获取连接的客户端会话
        /// </summary>
        public IWebSocketConnection GetFirstConnection()
        {
            lock (_lock)
            {
                // Dictionary enumeration order decides which connection is "first"; it is not tied
                // to connection time.
                return _connections.Values.FirstOrDefault();
            }
        }

        /// <summary>
        /// 获取第一个Host ID
        /// </summary>
        public string GetFirstClientId()
        {
            lock (_lock)
            {
                return _connections.Keys.FirstOrDefault();
            }
        }

        /// <summary>
        /// 初始化配置
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                // A throw anywhere in this block, including from the package JSON below, resets
                // all four settings to the defaults in the catch.
                var config = SettingsService.Load();

                _host = config.GetHost() ?? "127.0.0.1";
                _port = config.GetPort();

                // 尝试加载syncVBE配置文件
                var asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
                // The package file is looked for next to the running assembly, or in the app base
                // directory when the location has no directory.
                var configPath = Path.Combine(asmDir, "syncVBE_packages.json");
                if (File.Exists(configPath))
                {
                    // Deserialized dynamically, so a missing Listener or a missing field gives
                    // null and falls back to 3000 ms and 10.
                    dynamic packageConfig = JsonConvert.DeserializeObject<dynamic>(File.ReadAllText(configPath));
                    if (packageConfig?.Listener != null)
                    {
                        // A value that cannot be converted to int throws here and lands in the
                        // catch, which also replaces the host and port.
                        _heartbeatSendInterval = (int)(packageConfig.Listener.HeartbeatSendInterval ?? 3000);
                        _heartbeatMissingTimeout = (int)(packageConfig.Listener.HeartbeatMissingTimeout ?? 10);
                    }
                    else
                    {
                        // 使用默认配置
                        _heartbeatSendInterval = 3000;
                        _heartbeatMissingTimeout = 10;
                    }
                }
                else
                {
                    // 使用默认配置
                    _heartbeatSendInterval = 3000;
                    _heartbeatMissingTimeout = 10;
                }
            }
            catch (Exception)
            {
                // 使用默认配置
                _host = "127.0.0.1";
                // Defaults used when settings or package loading fails.
                _port = 18765;
                _heartbeatSendInterval = 3000;
                _heartbeatMissingTimeout = 10;
            }
        }

        /// <summary>
        /// 启动 WebSocket 服务器
        /// </summary>
        public void Start()
        {
            // A second Start while running returns before a second server or heartbeat loop is
            // created.
            if (_isRunning) return;

            try
            {
                // 如果是 0.0.0.0，监听所有网络接口
                var listenHost = _host.ToLower() == "0.0.0.0" ? "0.0.0.0" : _host;
                var listenUrl = $"ws://{listenHost}:{_port}/";

                _server = new WebSocketServer(listenUrl, true);
                // Fleck calls ConfigureConnection for each accepted socket, which wires its
                // callbacks to this instance.
                _server.Start(ConfigureConnection);

                _isRunning = true;
                // Status becomes Connected once the server is listening, before any client has
                // sent CONNECT.
                SetStatus(ConnectionStatus.Connected);  // 服务器运行即视为已连接
                VolumeInfo.ndn("[syncVBE] WebSocket服务器已启动：" + listenUrl);

                // 启动 WebSocket 心跳任务
                StartHeartbeat();
            }
            catch (Exception ex)
            {
                VolumeInfo.ndn("[syncVBE] 启动WebSocket服务器失败：" + ex.ToString());

                // 清理资源
                try
                {
                    _server?.Dispose();
                }
                catch { }
                _server = null;

                // On failure _isRunning stays false, so Start can be called again.
                SetStatus(ConnectionStatus.Disconnected);
            }
        }

        /// <summary>
        /// 停止 WebSocket 服务器
        /// </summary>
        public void Stop()
        {
            if (!_isRunning) return;

            // Cancelling makes the pending Task.Delay in the heartbeat loop throw, which ends that
            // loop.
            _heartbeatCts?.Cancel();

            // 关闭所有客户端连接
            lock (_lock)
            {
                // Close may run this socket's OnClose callback, which takes the same lock; any
                // registry changes it makes are followed by the Clear below.
                foreach (var connection in _connections.Values)
                {
                    try
                    {
                        connection.Close();
                    }
                    catch { }
                }
                // Only the socket table is cleared here; the stored workbook paths remain in
                // _clientPaths.
                _connections.Clear();
            }

            // 停止服务器
            _server?.Dispose();
            _server = null;

            _isRunning = false;
            SetStatus(ConnectionStatus.Disconnected);
        }

        /// <summary>
        /// 广播关闭消息给所有客户端并清空连接表
        /// </summary>
        public void DisconnectAll()
        {
            List<KeyValuePair<string, IWebSocketConnection>> list;
            lock (_lock)
            {
                // A snapshot is taken so that sending and closing run outside the lock, where
                // OnClose can take it.
                list = _connections.ToList();
            }

            // 给每个Host发送关闭
            foreach (var entry in list)
            {
                try
                {
                    // Each client receives a disconnect message for its own key before its socket
                    // is closed; a failed send still leads to the close.
                    entry.Value.Send(SyncMessage.BuildDisconnectMessage(entry.Key).toJSON());
                }
                catch { }
                try
                {
                    entry.Value.Close();
                }
                catch { }
            }

            lock (_lock)
            {
                // Both tables are cleared even if some sends or closes failed, and status becomes
                // Disconnected whether or not it changed.
                _connections.Clear();
                _clientPaths.Clear();
                SetStatus(ConnectionStatus.Disconnected);
            }
        }

        #region 心跳机制

        /// <summary>
        /// 启动 WebSocket 心跳任务
        /// </summary>
        private void StartHeartbeat()
        {
            _heartbeatCts = new CancellationTokenSource();
            // Runs on the thread pool and is not awaited, so Start returns at once.
            Task.Run(() => HeartbeatLoopAsync());
        }

        /// <summary>
        /// 心跳循环：每 HeartbeatSendInterval 毫秒（默认 3000）发送一次心跳，直到取消
        /// </summary>
        private async Task HeartbeatLoopAsync()
        {
            while (!_heartbeatCts.Token.IsCancellationRequested)
            {
                // Waits first, so the first heartbeat goes out one interval after Start (3000 ms
                // by default).
                await Task.Delay(_heartbeatSendInterval, _heartbeatCts.Token);
                SendHeartbeats();
            }
        }

        /// <summary>
        /// WebSocket 心跳检测（使用JSON协议心跳）
        /// </summary>
        private void SendHeartbeats()
        {
            try
            {
                // Sends happen while the lock is held, so CONNECT, DISCONNECT and close handling
                // wait until the round is finished.
                lock (_lock)
                {
                    foreach (var entry in _connections)
                    {
                        try
                        {
                            ConnectionStatus status;

                            // With a health check, each client gets its own status; without one,
                            // every client gets the bridge's overall status.
                            if (_clientHealthCheck != null)
                            {
                                // 使用外部回调提供的状态
                                var busy = _clientHealthCheck(entry.Key);
                                // For example, a check that returns true for key "A" makes A's
                                // heartbeat say Transferring, while the others say Connected.
                                status = busy ? ConnectionStatus.Transferring : ConnectionStatus.Connected;
                            }
                            else
                            {
                                // 回退到当前连接状态
                                status = GetConnectionStatus();
                            }

                            // 发送JSON心跳消息
                            var heartbeatMsg = new SyncMessage
                            {
                                MessageType = SyncMessageType.HEARTBEAT,
                                ProjectId = entry.Key,
                                ConnectionStatus = status,
                                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                            };
                            // A failed send is ignored for that client only, and the loop goes on
                            // to the rest.
                            entry.Value.Send(heartbeatMsg.toJSON());
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }


        #endregion

        #region WebSocket 事件处理
        /// <summary>
        /// Binds this socket's Fleck callbacks; the socket joins the registry only after it sends a
        /// CONNECT message.
        /// </summary>
        private void ConfigureConnection(IWebSocketConnection socket)
        {
            socket.OnOpen = () => OnOpen(socket);
            socket.OnClose = () => OnClose(socket);
            socket.OnMessage = message => OnMessage(socket, message);
            socket.OnError = error => OnError(socket, error);
        }

        private void OnOpen(IWebSocketConnection socket)
        {
            lock (_lock)
            {
            }
        }

        /// <summary>
        /// Looks up the key by socket reference, because the registry is keyed by ProjectId and not
        /// by socket.
        /// </summary>
        private void OnClose(IWebSocketConnection socket)
        {
            lock (_lock)
            {
                // 找到对应的hostFile并移除
                string hostFile = null;
                foreach (var entry in _connections)
                {
                    if (ReferenceEquals(entry.Value, socket))
                    {
                        hostFile = entry.Key;
                        break;
                    }
                }

                // A socket that never sent CONNECT, or was already replaced under its key, is not
                // found, and the tables stay unchanged.
                if (hostFile != null)
                {
                    _connections.Remove(hostFile);
                    _clientPaths.Remove(hostFile);
                }

                // Checked even when nothing was removed, so a close with an empty registry still
                // leads to Disconnected.
                if (_connections.Count == 0)
                {
                    SetStatus(ConnectionStatus.Disconnected);
                }
            }
        }

        private void OnMessage(IWebSocketConnection socket, string text)
        {
            try
            {
                // Text that parses to null is ignored, and exceptions from parsing or from
                // listeners are swallowed by the outer catch.
                var message = SyncMessage.FromJson(text);

                if (message == null)
                {
                    return;
                }

                // 处理 REQUEST_SYNC_TO_VBE_RESPONSE（异步请求的响应）- 优先处理
                if (message.MessageType == SyncMessageType.REQUEST_SYNC_TO_VBE_RESPONSE)
                {
                    // Sync responses are handled without the lock and are not forwarded to message
                    // listeners.
                    HandleSyncResponse(message);
                    return;
                }

                lock (_lock)
                {
                    // 处理连接请求
                    if (message.MessageType == SyncMessageType.CONNECT)
                    {
                        // Messages without a ProjectId change no state here but are still passed
                        // to listeners below.
                        if (!string.IsNullOrEmpty(message.ProjectId))
                        {
                            // 以 hostFile 为键存储连接
                            _connections[message.ProjectId] = socket;

                            // 存储VBA侧工作簿路径
                            if (!string.IsNullOrEmpty(message.HostFilePath))
                            {
                                // A repeated CONNECT with the same ProjectId replaces the stored
                                // socket; a CONNECT without a path keeps any earlier path.
                                _clientPaths[message.ProjectId] = message.HostFilePath;
                            }

                            SetStatus(ConnectionStatus.Connected);
                        }
                    }
                    // 处理断开请求
                    else if (message.MessageType == SyncMessageType.DISCONNECT)
                    {
                        if (!string.IsNullOrEmpty(message.ProjectId))
                        {
                            // 以 hostFile 作为键移除连接
                            _connections.Remove(message.ProjectId);
                            // Removes by key without checking which socket sent the DISCONNECT.
                            _clientPaths.Remove(message.ProjectId);

                            // Status returns to Disconnected only after the last registered client
                            // leaves.
                            if (_connections.Count == 0)
                            {
                                SetStatus(ConnectionStatus.Disconnected);
                            }
                        }
                    }
                }

                // 触发事件
                _messageReceived?.Invoke(message.ProjectId, message);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 处理 WebSocket 响应消息（用于 requestSyncToVBE）
        /// </summary>
        private void HandleSyncResponse(SyncMessage message)
        {
            try
            {
                // Responses without a RequestId cannot be matched to a waiter and are dropped.
                if (string.IsNullOrWhiteSpace(message.RequestId)) return;

                // TryRemove makes sure only one response completes a request; a late reply after a
                // timeout finds no entry and is ignored.
                if (_pendingRequests.TryRemove(message.RequestId, out var pending))
                {
                    // 构建响应对象
                    var response = new BuildOptions();
                    // Maps the response onto BuildOptions: Success to Enabled, Message to Label,
                    // and the synced and skipped module lists to Includes and Excludes, with null
                    // lists becoming empty ones.
                    response.SetEnabled(message.Success);
                    response.SetLabel(message.Message);
                    response.SetIncludes(message.SyncedModules ?? new List<string>());
                    response.SetExcludes(message.SkippedModules ?? new List<string>());

                    // The source was created with RunContinuationsAsynchronously, so completing it
                    // here does not run the waiter's continuations on this socket thread.
                    pending.TrySetResult(response);
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnError(IWebSocketConnection socket, Exception error)
        {
            _ = error.InnerException;
        }
        #endregion

        #region 消息发送
        /// <summary>
        /// Messages with no registered connection are dropped silently, and the caller gets no
        /// result telling it whether a send happened.
        /// </summary>
        public void SendMessage(SyncMessage message)
        {
            lock (_lock)
            {
                if (_connections.Count == 0)
                {
                    return;
                }

                // 确定目标Connection：优先按Address精准路由，否则回退到第一个
                IWebSocketConnection target = null;
                // An exact ProjectId match wins; a null, empty or unknown ProjectId sends to the
                // first connection in dictionary order.
                if (!string.IsNullOrEmpty(message.ProjectId) && _connections.ContainsKey(message.ProjectId))
                {
                    target = _connections[message.ProjectId];
                }
                else
                {
                    target = _connections.Values.FirstOrDefault();
                }

                if (target == null) return;

                try
                {
                    var json = message.toJSON();

                    // Sending while holding the lock keeps the chosen socket in the registry until
                    // the send call returns.
                    target.Send(json);
                }
                catch (Exception)
                {
                    // 发送失败，等待断开事件清理
                }
            }
        }

        public void SendMessageTo(string hostFile, SyncMessage message)
        {
            // Overwrites the caller's message object, so its ProjectId keeps the hostFile value
            // after the call.
            message.ProjectId = hostFile;
            SendMessage(message);  // 统一通过Address路由发送
        }

        public void SendSyncPayload(string hostFile, List<string> syncedModules, List<string> skippedModules)
        {
            // This early return only saves building the message; SendMessage also drops it when
            // there are no connections.
            if (!HasConnections()) return;

            var msg = SyncMessage.BuildSyncRequestMessage(
                hostFile,
                SyncSender.VbeSync,
                syncedModules,
                skippedModules
            );

            SendMessage(msg);
        }

        public void SendSyncItems(string hostFile, List<FileConflict> conflicts)
        {
            // Routing follows the hostFile given to the builder; an unregistered host falls back
            // to the first connection.
            var msg = SyncMessage.BuildConflictDetectMessage(hostFile, conflicts);
            SendMessage(msg);
        }

        public void SendFlagMessage(string hostFile, bool flag, string text)
        {
            var msg = SyncMessage.BuildSyncResponseMessage(hostFile, flag, text);
            SendMessage(msg);
        }

        /// <summary>
        /// 发送 NOTIFY 标脏通知
        /// </summary>
        public void BroadcastFlagMessage(string hostFile, bool flag, string text)
        {
            // Despite the name, this sends to one connection chosen through SendMessage's routing,
            // not to every client.
            var msg = SyncMessage.BuildConfirmMessage(hostFile, flag, text);
            SendMessage(msg);
        }

        public static string ComputeHash(string path)
        {
            // A null canonical path is hashed as the empty string, so the method still returns a
            // value.
            var canonical = PathResolver.CanonicalizePath(path) ?? string.Empty;
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(canonical);

                // MD5 produces 16 bytes, so the lowercase hex result is always 32 characters.
                var hash = md5.ComputeHash(bytes);

                var sb = new StringBuilder();
                foreach (var b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Same result as ComputeHash for the same path.
        /// </summary>
        public static string HashHostKey(string path)
        {
            return ComputeHash(path);
        }
        
        /// <summary>
        /// 从 syncVBE_bond.json 读取配对信息并返回其 HostFile 的哈希
        /// </summary>
        public static string GetHostHashFromDirectory(string directory)
        {
            // Returns null when the bond file is missing, unreadable, invalid JSON, or has no
            // HostFile.
            var filePath = Path.Combine(directory, "syncVBE_bond.json");
            if (!File.Exists(filePath))
                return null;

            try
            {
                var bond = JsonConvert.DeserializeObject<ProjectInfo>(File.ReadAllText(filePath));
                if (bond?.HostFile != null)
                    return ComputeHash(bond.HostFile);
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// 读取配对信息（返回完整对象）
        /// </summary>
        public static ProjectInfo ReadHostConfig(string directory)
        {
            var filePath = Path.Combine(directory, "syncVBE_bond.json");
            if (!File.Exists(filePath))
                return null;

            try
            {
                // Any read or parse error gives null, the same result as a missing file.
                return JsonConvert.DeserializeObject<ProjectInfo>(File.ReadAllText(filePath));
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// 判断指定目录的配对信息是否属于指定 HostFile 哈希
        /// </summary>
        public bool IsHostMatch(string hostHash, string directory)
        {
            // A directory without a readable bond file never matches.
            var bond = ReadHostConfig(directory);
            if (bond == null)
                return false;
            // Compares with ==, so hostHash must be in the same lowercase hex form that
            // ComputeHash returns.
            return ComputeHash(bond.HostFile) == hostHash;
        }

        /// <summary>
        /// 获取指定 hostFile 的 VBA 侧工作簿路径
        /// </summary>
        /// <param name="hostFile">hostFile 键</param>
        /// <returns>VBA端hostWorkBookPath，未找到返回null</returns>
        public string GetClientName(string hostFile)
        {
            if (string.IsNullOrEmpty(hostFile))
                return null;

            lock (_lock)
            {
                // Returns the HostFilePath from the client's latest CONNECT, or null if none was
                // given or the client has been removed.
                return _clientPaths.TryGetValue(hostFile, out var path) ? path : null;
            }
        }

        /// <summary>
        /// 发送 REQUEST_SYNC_TO_VBE 请求并等待响应
        /// </summary>
        public BuildOptions RequestSync(string moduleName, bool force)
        {
            // 初始化响应对象
            var response = new BuildOptions();
            // Starts as a failed result, so every early return and exception path reports Enabled
            // false with empty lists.
            response.SetEnabled(false);
            response.SetIncludes(new List<string>());
            response.SetExcludes(new List<string>());

            try
            {
                // 1. 获取第一个连接的 HostId
                var hostId = GetFirstClientId();
                // The request always targets the first registered client in dictionary order, not
                // one chosen by moduleName.
                if (string.IsNullOrWhiteSpace(hostId))
                {
                    response.SetLabel("没有 VBE 连接，无法发送同步请求");
                    return response;
                }

                // 2. 生成唯一请求ID
                var requestId = Guid.NewGuid().ToString("N");
                // The ID is a 32-character hex GUID and is the only thing that links the reply
                // back to this waiter.
                var tcs = new TaskCompletionSource<BuildOptions>(TaskCreationOptions.RunContinuationsAsynchronously);

                // 3. 注册到等待字典
                if (!_pendingRequests.TryAdd(requestId, tcs))
                {
                    // With a fresh GUID this branch is not expected to run, but it keeps a
                    // duplicate from overwriting another waiter.
                    response.SetLabel("无法添加请求到等待队列");
                    return response;
                }

                // 4. 构建并发送请求消息
                var req = new SyncMessage
                {
                    MessageType = SyncMessageType.REQUEST_SYNC_TO_VBE,
                    ProjectId = hostId,
                    Sender = SyncSender.VbeSync,
                    ModuleName = moduleName,
                    Force = force,
                    RequestId = requestId,
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };

                // If that client has been removed since the lookup, SendMessage sends to another
                // connection or drops the request, and the wait below can then run to the full
                // timeout.
                SendMessage(req);

                // 5. 等待响应（带超时）
                var timeout = 25000;
                // Blocks the calling thread for up to 25000 ms until HandleSyncResponse sets a
                // result.
                var completed = tcs.Task.Wait(timeout);

                // The request is removed on timeout so that a late reply is discarded and the
                // dictionary does not grow.
                if (!completed)
                {
                    // 超时，移除请求
                    _pendingRequests.TryRemove(requestId, out _);
                    response.SetEnabled(false);
                    response.SetLabel($"等待响应超时（{timeout}ms）");
                    return response;
                }

                // 6. 获取响应
                return tcs.Task.Result;
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a failed result with the exception message in Label,
                // not rethrown.
                response.SetLabel($"请求失败: {ex.Message}");
            }

            return response;
        }

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace quarerix
{
    /// <summary>
    /// The add-in's client of selrizo-server's control pipe (Connect.Host). Each request is one
    /// connection carrying one frame and reading one reply frame, framed as the CLI's
    /// ServiceCommand does: a 4-byte length in BitConverter's byte order, then UTF-8 JSON. A
    /// background loop sends the queued messages and, when none are waiting, a health request;
    /// every reply is handed to the message handlers.
    /// </summary>
    internal sealed class BridgeClient : IDisposable
    {
        private const string PipeName = "selrizo-server-control";
        private const int TimeoutMs = 1500;
        private const int PollIntervalMs = 1000;

        private readonly JObject client;
        private readonly object sync = new object();
        private readonly Queue<JObject> outgoing = new Queue<JObject>();
        private readonly List<Action<JObject>> handlers = new List<Action<JObject>>();
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private Thread loop;
        private volatile bool disposed;
        private volatile bool connected;
        private volatile bool ready;
        private Exception lastException;
        private string activeProjectId;

        internal BridgeClient(VBE vbe, int processId, string processName, string hostKind, long hostWindowHandle, string projectPath)
        {
            client = new JObject
            {
                ["processId"] = processId,
                ["processName"] = processName,
                ["hostKind"] = hostKind,
                ["hostWindowHandle"] = hostWindowHandle,
                ["projectPath"] = projectPath
            };
        }

        internal void Start()
        {
            lock (sync)
            {
                if (loop != null || disposed) return;
                loop = new Thread(Run) { IsBackground = true, Name = "bridge-client" };
                loop.Start();
            }
        }

        public void Dispose()
        {
            disposed = true;
            connected = false;
            ready = false;
            wake.Set();
        }

        internal bool IsConnected() { return connected; }

        /// <summary>The server answered its last health request as healthy.</summary>
        internal bool IsReady() { return ready; }

        /// <summary>Connected and nothing is still waiting to be sent.</summary>
        internal bool IsReadyToSend()
        {
            lock (sync) return connected && outgoing.Count == 0;
        }

        internal Exception GetLastException() { return lastException; }

        internal void AddMessageHandler(Action<JObject> handler)
        {
            lock (sync) handlers.Add(handler);
        }

        internal void SendOrQueue(string json)
        {
            Enqueue(new JObject { ["type"] = "addin_message", ["payload"] = json });
        }

        internal void SendResult(string requestId, object result, string error)
        {
            Enqueue(new JObject
            {
                ["type"] = "addin_result",
                ["replyTo"] = requestId,
                ["result"] = result == null ? null : JToken.FromObject(result),
                ["error"] = error
            });
        }

        internal void ReportStatus(long windowHandle, bool flag, string label, string projectFileName)
        {
            Enqueue(new JObject
            {
                ["type"] = "addin_status",
                ["windowHandle"] = windowHandle,
                ["flag"] = flag,
                ["label"] = label,
                ["projectFile"] = projectFileName
            });
        }

        /// <summary>
        /// Tells the server which project this VBE now serves and waits for its answer; only an
        /// accepted project's id may then be sent for (IsIdAllowed).
        /// </summary>
        internal bool SetActiveProject(string projectPath, string projectId, bool overlayPin, string workspacePath)
        {
            JObject reply = Exchange(new JObject
            {
                ["type"] = "addin_set_project",
                ["projectPath"] = projectPath,
                ["projectId"] = projectId,
                ["overlayPin"] = overlayPin,
                ["workspacePath"] = workspacePath
            });
            bool accepted = reply != null && (reply.Value<bool?>("ok") ?? false);
            lock (sync)
            {
                activeProjectId = accepted ? projectId : null;
                if (accepted) client["projectPath"] = projectPath;
            }
            return accepted;
        }

        internal bool IsIdAllowed(string projectId)
        {
            lock (sync) return !string.IsNullOrEmpty(projectId) && string.Equals(projectId, activeProjectId, StringComparison.OrdinalIgnoreCase);
        }

        internal void SaveSetting(string key, string value)
        {
            Exchange(new JObject { ["type"] = "addin_save_setting", ["key"] = key, ["value"] = value });
        }

        private void Enqueue(JObject request)
        {
            lock (sync) outgoing.Enqueue(request);
            wake.Set();
        }

        private void Run()
        {
            while (!disposed)
            {
                JObject next;
                lock (sync) next = outgoing.Count > 0 ? outgoing.Peek() : null;
                JObject reply = Exchange(next ?? new JObject { ["type"] = "health" });
                if (reply != null && next != null)
                {
                    lock (sync) if (outgoing.Count > 0 && outgoing.Peek() == next) outgoing.Dequeue();
                    continue;
                }
                if (next == null)
                {
                    ready = IsHealthy(reply);
                }
                wake.WaitOne(PollIntervalMs);
            }
        }

        private static bool IsHealthy(JObject health)
        {
            return health != null && (health.Value<bool?>("ok") ?? false) && (health.Value<bool?>("controlPipeReady") ?? false);
        }

        /// <summary>Sends one request and returns the reply (handed to the handlers too), or null.</summary>
        private JObject Exchange(JObject request)
        {
            if (disposed) return null;
            JObject reply;
            try
            {
                JObject frame = (JObject)request.DeepClone();
                frame["requestId"] = Guid.NewGuid().ToString("N");
                lock (sync) frame["client"] = client.DeepClone();
                byte[] body = Encoding.UTF8.GetBytes(frame.ToString(Formatting.None));
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.None))
                {
                    pipe.Connect(TimeoutMs);
                    try { pipe.ReadTimeout = TimeoutMs; pipe.WriteTimeout = TimeoutMs; } catch { }
                    pipe.Write(BitConverter.GetBytes(body.Length), 0, 4);
                    pipe.Write(body, 0, body.Length);
                    pipe.Flush();
                    byte[] header = ReadExact(pipe, 4);
                    int length = header == null ? 0 : BitConverter.ToInt32(header, 0);
                    if (length <= 0 || length > 1048576) throw new IOException("Invalid control pipe reply.");
                    byte[] data = ReadExact(pipe, length);
                    if (data == null) throw new IOException("Control pipe closed before the reply ended.");
                    reply = JObject.Parse(Encoding.UTF8.GetString(data));
                }
                connected = true;
            }
            catch (Exception ex)
            {
                lastException = ex;
                connected = false;
                ready = false;
                return null;
            }
            Action<JObject>[] current;
            lock (sync) current = handlers.ToArray();
            foreach (Action<JObject> handler in current)
            {
                try { handler(reply); } catch { }
            }
            return reply;
        }

        private static byte[] ReadExact(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0) return null;
                offset += read;
            }
            return buffer;
        }
    }
}

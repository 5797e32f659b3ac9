using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using quarerix;
using quarerix.UserConfig;
using Xunit;

namespace AddIn.Tests
{
    // The editor extension's messages over a real WebSocket client on 127.0.0.1, against
    // the bridge as Connect.EnsureStarted starts it on the stand-in VBE (port from the settings the
    // bridge reads). Replies leave through ForwardMessage to the external host (ShouldUseExternalHost
    // is always true), so the test also plays selrizo-server's control pipe and reads them there.
    // MODULE_SELECT stops here at user32 (IsWindowVisible), and CONFLICT_RESOLVE does nothing, so
    // neither has an effect to assert.
    public class BridgeTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "b7-" + Guid.NewGuid().ToString("N"));
        private readonly VBE vbe = new VBE(4343);
        private readonly VBProject project;
        private readonly Connect connect = new Connect();
        private readonly ControlPipe pipe = new ControlPipe();
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly BridgeClient host;
        private readonly string projectId;

        public BridgeTests()
        {
            Directory.CreateDirectory(folder);
            project = vbe.OpenProject("VBAProject", Path.Combine(folder, "Book1.xlsm"));
            VBComponent module = project.VBComponents.Add(1);
            module.Name = "Module1";
            module.CodeModule.InsertLines(1, "Sub One()\r\nEnd Sub");
            projectId = WebSocketBridge.ComputeHash(project.FileName);
            File.WriteAllText(Path.Combine(folder, "syncVBE_bond.json"), JsonConvert.SerializeObject(new ProjectInfo { HostFile = project.FileName }));

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            AppSettings.Instance.SyncServerPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Field("vbe").SetValue(connect, vbe);
            Call("EnsureStarted");
            host = new BridgeClient(vbe, Process.GetCurrentProcess().Id, "mono", "test", 0, null);
            host.Start();
            Field("Host").SetValue(connect, host);
            socket.ConnectAsync(new Uri("ws://127.0.0.1:" + AppSettings.Instance.SyncServerPort + "/"), CancellationToken.None).Wait(5000);
        }

        public void Dispose()
        {
            Call("StopServices");
            host.Dispose();
            pipe.Dispose();
            socket.Dispose();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        private static FieldInfo Field(string name)
        {
            return typeof(Connect).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        private object Call(string name, params object[] args)
        {
            return typeof(Connect).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(connect, args);
        }

        private void Send(string text)
        {
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
        }

        private SyncMessage Send(SyncMessageType type, Action<SyncMessage> fill, SyncMessageType reply)
        {
            var message = new SyncMessage { MessageType = type, ProjectId = projectId, RequestId = Guid.NewGuid().ToString("N") };
            fill?.Invoke(message);
            Send(message.toJSON());
            SyncMessage answer = pipe.Next(reply);
            // These handlers copy the request's id onto their answers; the others are matched by
            // project, module or OpId.
            if (new[] { SyncMessageType.GET_MODULE_LIST_RESPONSE, SyncMessageType.RUN_MACRO_RESPONSE, SyncMessageType.EXPORT_RESPONSE, SyncMessageType.SYNC_RESPONSE }.Contains(reply))
                Assert.Equal(message.RequestId, answer.RequestId);
            return answer;
        }

        /// <summary>The next message the bridge itself sends on the socket, skipping others.</summary>
        private SyncMessage Receive(SyncMessageType type)
        {
            var buffer = new byte[65536];
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 10000)
            {
                var read = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                Assert.True(read.Wait(10000), "nothing received on the socket");
                SyncMessage message = SyncMessage.FromJson(Encoding.UTF8.GetString(buffer, 0, read.Result.Count));
                if (message.MessageType == type) return message;
            }
            throw new TimeoutException(type.ToString());
        }

        private string Code(string name)
        {
            CodeModule module = project.VBComponents.Item(name).CodeModule;
            return module.Lines[1, module.CountOfLines];
        }

        [Fact]
        public void EditorMessagesReachTheirHandlersAndAreAnswered()
        {
            SyncMessage confirm = Send(SyncMessageType.CONNECT, m => m.WorkspacePath = folder, SyncMessageType.CONFIRM);
            Assert.True(confirm.Success, confirm.Message);
            SyncMessage status = Receive(SyncMessageType.STATUS_UPDATE);
            Assert.Equal(ConnectionStatus.Connected, status.ConnectionStatus);
            Assert.Equal(ConnectionStatus.Connected, Receive(SyncMessageType.HEARTBEAT).ConnectionStatus);

            SyncMessage list = Send(SyncMessageType.GET_MODULE_LIST, null, SyncMessageType.GET_MODULE_LIST_RESPONSE);
            FileEntry entry = list.Modules.Single();
            Assert.Equal("Module1", entry.Name);
            Assert.Equal(2, entry.LineCount);

            Assert.True(Send(SyncMessageType.CHECK_MODULE_EXISTS, m => m.ModuleName = "Module1", SyncMessageType.CHECK_MODULE_EXISTS_RESPONSE).Success);
            Assert.False(Send(SyncMessageType.CHECK_MODULE_EXISTS, m => m.ModuleName = "Module9", SyncMessageType.CHECK_MODULE_EXISTS_RESPONSE).Success);
            Assert.Equal("Sub One()\r\nEnd Sub", Send(SyncMessageType.GET_MODULE_CONTENT, m => m.ModuleName = "Module1", SyncMessageType.GET_MODULE_CONTENT_RESPONSE).Content);

            // No Excel application stands behind the stand-in editor's window: both answer false.
            Assert.False(Send(SyncMessageType.RUN_MACRO, m => m.ModuleName = "Module1.One", SyncMessageType.RUN_MACRO_RESPONSE).Success);
            Assert.False(Send(SyncMessageType.GET_SELECTION_PROMPT, null, SyncMessageType.SELECTION_PROMPT_RESPONSE).Success);

            // SYNC_START holds the bridge's exports until SYNC_END.
            var bridge = (ComponentExporter)Field("Bridge").GetValue(connect);
            Send(new SyncMessage { MessageType = SyncMessageType.SYNC_START, ProjectId = projectId }.toJSON());
            Assert.True(Eventually(bridge.IsSuspendedOrHolding));
            Send(new SyncMessage { MessageType = SyncMessageType.SYNC_END, ProjectId = projectId }.toJSON());
            Assert.True(Eventually(() => !bridge.IsSuspendedOrHolding()));
        }

        [Fact]
        public void FileOperationsChangeTheProjectAndAStaleSequenceIsRefused()
        {
            Send(SyncMessageType.CONNECT, m => m.WorkspacePath = folder, SyncMessageType.CONFIRM);
            // CREATE of a new module stops at the name check here (its rules are hidden strings),
            // so the operation changes the existing module.
            SyncMessage changed = Send(SyncMessageType.FILE_OPERATION, m =>
            {
                m.OperationType = FileOperationType.CHANGE;
                m.ModuleName = "Module1";
                m.ModuleType = VbaModuleType.StandardModule;
                m.Content = "Sub Two()\r\nEnd Sub";
                m.OpId = "op5";
                m.OpSeq = 5;
            }, SyncMessageType.FILE_OPERATION_RESPONSE);
            Assert.True(changed.Success, changed.Message);
            Assert.Equal("op5", changed.OpId);
            Assert.Equal("Sub Two()\r\nEnd Sub", Code("Module1"));

            SyncMessage stale = Send(SyncMessageType.FILE_OPERATION, m =>
            {
                m.OperationType = FileOperationType.CHANGE;
                m.ModuleName = "Module1";
                m.Content = "Sub Old()\r\nEnd Sub";
                m.OpSeq = 4;
            }, SyncMessageType.FILE_OPERATION_RESPONSE);
            Assert.False(stale.Success);
            Assert.Equal("Sub Two()\r\nEnd Sub", Code("Module1"));

            // With the host reported busy, an auto-sync change whose editor is free is applied now.
            ((ComponentExporter)Field("Bridge").GetValue(connect)).isEnabled = true;
            SyncMessage auto = Send(SyncMessageType.FILE_OPERATION, m =>
            {
                m.OperationType = FileOperationType.CHANGE;
                m.ModuleName = "Module1";
                m.ModuleType = VbaModuleType.StandardModule;
                m.Content = "Sub Three()\r\nEnd Sub";
                m.AutoSync = true;
                m.OpSeq = 6;
            }, SyncMessageType.FILE_OPERATION_RESPONSE);
            Assert.True(auto.Success, auto.Message);
            Assert.Equal("Sub Three()\r\nEnd Sub", Code("Module1"));

            // A malformed message is dropped and the connection keeps serving.
            Send("{not json");
            Assert.True(Send(SyncMessageType.CHECK_MODULE_EXISTS, m => m.ModuleName = "Module1", SyncMessageType.CHECK_MODULE_EXISTS_RESPONSE).Success);
        }

        [Fact]
        public void SyncAndExportRequestsReachTheWorkspace()
        {
            Send(SyncMessageType.CONNECT, m => m.WorkspacePath = folder, SyncMessageType.CONFIRM);
            string workspace = new VbaModuleManager(vbe).GetExportPath(project);
            // The export makes the type folders in the requested workspace, then stops at the code
            // reader (hidden member names), and says so.
            SyncMessage exported = Send(SyncMessageType.EXPORT_REQUEST, m => m.WorkspacePath = workspace, SyncMessageType.EXPORT_RESPONSE);
            Assert.False(exported.Success);
            Assert.True(Directory.Exists(Path.Combine(workspace, Strings.Get(-281343431))));

            // The changed file reaches the import, which stops at the module-name check here (its
            // pattern is a hidden string): the reply names the file that did not come in.
            File.WriteAllText(Path.Combine(workspace, "Module3.bas"), "Attribute VB_Name = \"Module3\"\r\nSub Three()\r\nEnd Sub\r\n");
            SyncMessage synced = Send(SyncMessageType.SYNC_REQUEST, m =>
            {
                m.WorkspacePath = workspace;
                m.ChangedFiles = new List<string> { "Module3.bas" };
            }, SyncMessageType.SYNC_RESPONSE);
            Assert.False(synced.Success);
            Assert.EndsWith("Module3.bas", synced.Message);
            Assert.Equal(1, project.VBComponents.Count);
        }

        [Fact]
        public void ARequestedSyncCompletesWithTheEditorsResponse()
        {
            var bridge = (WebSocketBridge)Field("HostConnection").GetValue(connect);
            Send(new SyncMessage { MessageType = SyncMessageType.CONNECT, ProjectId = projectId }.toJSON());
            Assert.True(Eventually(bridge.HasConnections));
            Task<BuildOptions> pending = Task.Run(() => bridge.RequestSync("Module1", true));
            SyncMessage request = Receive(SyncMessageType.REQUEST_SYNC_TO_VBE);
            Assert.Equal("Module1", request.ModuleName);
            Send(new SyncMessage
            {
                MessageType = SyncMessageType.REQUEST_SYNC_TO_VBE_RESPONSE,
                RequestId = request.RequestId,
                Success = true,
                SyncedModules = new List<string> { "Module1" }
            }.toJSON());
            Assert.True(pending.Wait(10000));
            Assert.True(pending.Result.GetEnabled());
            Assert.Equal(new[] { "Module1" }, pending.Result.GetIncludes());
        }

        private static bool Eventually(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > 5000) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Plays selrizo-server's control pipe for the add-in's BridgeClient: answers every frame as
        /// healthy and keeps the messages the add-in hands on ("addin_message").
        /// </summary>
        private sealed class ControlPipe : IDisposable
        {
            private const string Name = "selrizo-server-control";
            private readonly BlockingCollection<SyncMessage> messages = new BlockingCollection<SyncMessage>();
            private volatile bool stopped;

            public ControlPipe()
            {
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                while (!stopped)
                {
                    var server = new NamedPipeServerStream(Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                    try
                    {
                        server.WaitForConnection();
                    }
                    catch (IOException)
                    {
                        server.Dispose();
                        continue;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Answer(server));
                }
            }

            private void Answer(NamedPipeServerStream server)
            {
                using (server)
                {
                    try
                    {
                        JObject frame = JObject.Parse(Encoding.UTF8.GetString(Read(server, BitConverter.ToInt32(Read(server, 4), 0))));
                        if ((string)frame["type"] == "addin_message")
                        {
                            messages.Add(SyncMessage.FromJson((string)frame["payload"]));
                        }
                        byte[] reply = Encoding.UTF8.GetBytes("{\"ok\":true,\"controlPipeReady\":true}");
                        server.Write(BitConverter.GetBytes(reply.Length), 0, 4);
                        server.Write(reply, 0, reply.Length);
                        server.Flush();
                    }
                    catch (IOException)
                    {
                    }
                }
            }

            private static byte[] Read(Stream stream, int count)
            {
                var data = new byte[count];
                for (int done = 0; done < count;)
                {
                    int read = stream.Read(data, done, count - done);
                    if (read <= 0) throw new EndOfStreamException();
                    done += read;
                }
                return data;
            }

            public SyncMessage Next(SyncMessageType type)
            {
                SyncMessage message;
                while (messages.TryTake(out message, 10000))
                {
                    if (message.MessageType == type) return message;
                }
                throw new TimeoutException("no " + type + " from the add-in");
            }

            public void Dispose()
            {
                stopped = true;
                try
                {
                    using (var client = new NamedPipeClientStream(".", Name, PipeDirection.InOut))
                    {
                        client.Connect(200);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}

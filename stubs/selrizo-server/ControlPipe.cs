// Part of the selrizo-server stand-in (see Program.cs): the control named pipe that
// ServiceCommand.cs talks to. Frames are a 4-byte little-endian length and a UTF-8 JSON body.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace selrizo_server
{
    internal sealed class ControlPipe
    {
        internal const string Name = "selrizo-server-control";
        private const int MaxFrame = 1048576;
        private readonly ServerState state;
        private readonly McpEndpoint mcp;

        internal ControlPipe(ServerState state, McpEndpoint mcp)
        {
            this.state = state;
            this.mcp = mcp;
        }

        internal void Start()
        {
            new Thread(Listen) { IsBackground = true, Name = "control-pipe" }.Start();
        }

        /// <summary>True when some server already answers a health request on the pipe.</summary>
        internal static bool Answers(int timeoutMs)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut))
                {
                    pipe.Connect(timeoutMs);
                    WriteFrame(pipe, new JObject { ["type"] = "health" });
                    return ReadFrame(pipe) != null;
                }
            }
            catch { return false; }
        }

        private void Listen()
        {
            while (true)
            {
                var pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None);
                try { pipe.WaitForConnection(); }
                catch (Exception ex)
                {
                    pipe.Dispose();
                    if (state.Stopped.WaitOne(0)) return;
                    Console.Error.WriteLine("Control pipe: " + ex.Message);
                    Thread.Sleep(200);
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(pipe));
            }
        }

        private void Serve(NamedPipeServerStream pipe)
        {
            bool stop = false;
            using (pipe)
            {
                try
                {
                    var request = ReadFrame(pipe);
                    if (request == null) return;
                    var reply = Handle(request, out stop);
                    WriteFrame(pipe, reply);
                }
                catch (Exception ex) { Console.Error.WriteLine("Control pipe request failed: " + ex.Message); }
            }
            if (stop) state.Stopped.Set();
        }

        private JObject Handle(JObject request, out bool stop)
        {
            stop = false;
            string type = (string)request["type"];
            var reply = new JObject { ["requestId"] = request["requestId"], ["type"] = type };
            if (type == "health")
            {
                reply["ok"] = true;
                reply["controlPipeReady"] = true;
                reply["mcpReady"] = mcp.IsListening;
                reply["mcpPort"] = state.McpPort;
                reply["serverPid"] = state.ServerPid;
                reply["serverInstanceId"] = state.ServerInstanceId;
            }
            else if (type == "shutdown_if_idle")
            {
                string reason;
                stop = state.IsIdle(out reason);
                reply["ok"] = stop;
                reply["message"] = stop ? "Server idle; shutting down." : reason;
            }
            else
            {
                reply["ok"] = false;
                reply["message"] = "Unknown control request type: " + (type ?? "(none)");
            }
            return reply;
        }

        private static JObject ReadFrame(Stream stream)
        {
            byte[] header = ReadExact(stream, 4);
            if (header == null) return null;
            int length = BitConverter.ToInt32(header, 0);
            if (length <= 0 || length > MaxFrame) throw new IOException("Invalid control frame length " + length + ".");
            byte[] body = ReadExact(stream, length);
            return body == null ? null : JObject.Parse(Encoding.UTF8.GetString(body));
        }

        private static void WriteFrame(Stream stream, JObject value)
        {
            byte[] body = Encoding.UTF8.GetBytes(value.ToString(Formatting.None));
            byte[] header = BitConverter.GetBytes(body.Length);
            stream.Write(header, 0, header.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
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

// Part of the selrizo-server stand-in (see Program.cs): MCP over HTTP JSON-RPC 2.0 at
// POST http://127.0.0.1:<port>/mcp, serving tools/list and tools/call.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace selrizo_server
{
    internal sealed class McpEndpoint
    {
        private const int MethodNotFound = -32601, InvalidParams = -32602, ParseError = -32700, InternalError = -32603;
        private readonly ServerState state;
        private readonly Tools tools;
        private readonly HttpListener listener = new HttpListener();

        internal McpEndpoint(ServerState state, Tools tools)
        {
            this.state = state;
            this.tools = tools;
        }

        internal bool IsListening => listener.IsListening;

        internal void Start()
        {
            listener.Prefixes.Add("http://127.0.0.1:" + state.McpPort + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "mcp-http" }.Start();
        }

        internal void Stop()
        {
            try { listener.Stop(); } catch { }
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch { continue; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            state.RequestStarted();
            try
            {
                var response = context.Response;
                if (context.Request.Url.AbsolutePath.TrimEnd('/') != "/mcp") { response.StatusCode = 404; return; }
                if (context.Request.HttpMethod != "POST") { response.StatusCode = 405; return; }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                byte[] bytes = Encoding.UTF8.GetBytes(Dispatch(body).ToString(Formatting.None));
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex) { Console.Error.WriteLine("MCP request failed: " + ex.Message); }
            finally
            {
                try { context.Response.Close(); } catch { }
                state.RequestEnded();
            }
        }

        private JObject Dispatch(string body)
        {
            JObject request;
            try { request = JObject.Parse(body); }
            catch (JsonReaderException ex) { return Error(null, ParseError, "Parse error: " + ex.Message); }
            JToken id = request["id"];
            string method = (string)request["method"];
            if (method == "tools/list") return Result(id, new JObject { ["tools"] = tools.List() });
            if (method != "tools/call") return Error(id, MethodNotFound, "Method not found: " + (method ?? "(none)"));
            string name = (string)request["params"]?["name"];
            var tool = tools.Find(name);
            if (tool == null) return Error(id, MethodNotFound, "Unknown tool: " + (name ?? "(none)"));
            var arguments = request["params"]["arguments"] ?? new JObject();
            string problem = arguments is JObject argumentObject ? tool.CheckArguments(argumentObject) : "arguments must be a JSON object";
            if (problem != null) return Error(id, InvalidParams, "Invalid arguments for " + tool.Name + ": " + problem);
            JObject payload;
            try { payload = tool.Run((JObject)arguments); }
            catch (ArgumentException ex) { return Error(id, InvalidParams, "Invalid arguments for " + tool.Name + ": " + ex.Message); }
            catch (Exception ex) { return Error(id, InternalError, tool.Name + " failed: " + ex.Message); }
            bool failed = payload["success"]?.Type == JTokenType.Boolean && !(bool)payload["success"];
            return Result(id, new JObject
            {
                ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = payload.ToString(Formatting.None) }),
                ["isError"] = failed
            });
        }

        private static JObject Result(JToken id, JObject result)
        {
            return new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
        }

        private static JObject Error(JToken id, int code, string message)
        {
            return new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JObject { ["code"] = code, ["message"] = message } };
        }
    }
}

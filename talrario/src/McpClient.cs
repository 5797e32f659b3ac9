using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talrario
{
    /// <summary>
    /// The service could not be reached, or the request was interrupted before a reply arrived.
    /// The request may still have been submitted; callers never retry it.
    /// </summary>
    internal sealed class McpOfflineException : Exception
    {
        internal McpOfflineException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// MCP over HTTP: one JSON-RPC 2.0 request per POST to http://127.0.0.1:&lt;port&gt;/mcp,
    /// with no handshake and no retries.
    /// </summary>
    internal sealed class McpClient : IDisposable
    {
        private static int nextId;
        private readonly Uri endpoint;

        internal McpClient(int port)
        {
            endpoint = new Uri("http://127.0.0.1:" + port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/mcp");
        }

        /// <summary>Returns the tools/list result, {"tools":[{name,description,inputSchema}...]}.</summary>
        internal JToken ListTools(int timeoutMs)
        {
            return Send("tools/list", null, timeoutMs, null);
        }

        /// <summary>
        /// Returns the tool's own JSON object (the text of the first content item) with
        /// "mcpIsError" set from the result's isError.
        /// </summary>
        internal JObject CallTool(string name, JObject arguments, int timeoutMs)
        {
            string operationId = arguments?["operationId"]?.ToString();
            var result = Send("tools/call", new JObject { ["name"] = name, ["arguments"] = arguments ?? new JObject() }, timeoutMs, operationId);
            string text = result?["content"]?[0]?["text"]?.ToString() ?? "";
            JObject payload;
            try { payload = JToken.Parse(text) as JObject; }
            catch (JsonReaderException) { payload = null; }
            if (payload == null) payload = new JObject { ["success"] = false, ["message"] = text };
            payload["mcpIsError"] = result?["isError"]?.Type == JTokenType.Boolean && result["isError"].Value<bool>();
            return payload;
        }

        private JToken Send(string method, JObject parameters, int timeoutMs, string operationId)
        {
            var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = Interlocked.Increment(ref nextId), ["method"] = method };
            if (parameters != null) request["params"] = parameters;
            byte[] body = Encoding.UTF8.GetBytes(request.ToString(Formatting.None));
            string replyText;
            try
            {
                var http = (HttpWebRequest)WebRequest.Create(endpoint);
                http.Method = "POST";
                http.ContentType = "application/json";
                http.Accept = "application/json";
                // The service is always on this machine, so no proxy from the environment applies.
                http.Proxy = null;
                http.Timeout = timeoutMs;
                http.ReadWriteTimeout = timeoutMs;
                http.ContentLength = body.Length;
                using (var stream = http.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (var response = (HttpWebResponse)http.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    replyText = reader.ReadToEnd();
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ex.Response != null)
            {
                // The service answered with an HTTP error; its body may still hold a JSON-RPC error.
                using (var reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8)) replyText = reader.ReadToEnd();
                JObject failed = null;
                try { failed = JToken.Parse(replyText) as JObject; } catch (JsonReaderException) { }
                if (failed?["error"] == null) throw WithOperationId(new InvalidOperationException("MCP HTTP " + (int)((HttpWebResponse)ex.Response).StatusCode + ": " + replyText), operationId);
            }
            catch (Exception ex) when (ex is WebException || ex is IOException)
            {
                throw WithOperationId(new McpOfflineException("MCP 服务不可达或请求中断：" + ex.Message, ex), operationId);
            }

            JObject reply;
            try { reply = JToken.Parse(replyText) as JObject; }
            catch (JsonReaderException ex) { throw WithOperationId(new InvalidOperationException("MCP 响应不是有效 JSON：" + ex.Message), operationId); }
            if (reply == null) throw WithOperationId(new InvalidOperationException("MCP 响应不是 JSON 对象。"), operationId);
            if (reply["error"] != null && reply["error"].Type != JTokenType.Null)
                throw WithOperationId(new InvalidOperationException((reply["error"] as JObject)?["message"]?.ToString() ?? reply["error"].ToString(Formatting.None)), operationId);
            return reply["result"];
        }

        private static Exception WithOperationId(Exception ex, string operationId)
        {
            if (!string.IsNullOrEmpty(operationId)) ex.Data["operationId"] = operationId;
            return ex;
        }

        public void Dispose() { }
    }
}

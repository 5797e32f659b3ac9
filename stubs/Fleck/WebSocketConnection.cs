// Small replacement for the Fleck WebSocket server library (Fleck is not served on NuGet): one
// client connection, with Fleck's handler properties and Send/Close.
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<Exception> OnError { get; set; }
        Task Send(string message);
        void Close();
    }

    internal sealed class WebSocketConnection : IWebSocketConnection
    {
        private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly TcpClient client;
        private readonly object sendLock = new object();
        private Task sendChain = Task.FromResult(0);
        private WebSocket socket;
        private volatile bool closing;

        public WebSocketConnection(TcpClient client)
        {
            this.client = client;
            OnOpen = () => { };
            OnClose = () => { };
            OnMessage = message => { };
            OnError = error => { };
        }

        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<string> OnMessage { get; set; }
        public Action<Exception> OnError { get; set; }

        /// <summary>Sends a text message after those already queued; on a closed connection it does
        /// nothing, as Fleck ignores sends after close.</summary>
        public Task Send(string message)
        {
            var data = new ArraySegment<byte>(Encoding.UTF8.GetBytes(message));
            return Enqueue(ws => ws.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None));
        }

        /// <summary>Starts the close handshake; the client is dropped if it does not answer within
        /// two seconds.</summary>
        public void Close()
        {
            closing = true;
            if (socket == null)
            {
                client.Close();
                return;
            }
            Enqueue(ws => ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None));
            Task.Delay(2000).ContinueWith(_ => socket.Abort());
        }

        private Task Enqueue(Func<WebSocket, Task> operation)
        {
            lock (sendLock)
            {
                sendChain = sendChain.ContinueWith(_ =>
                {
                    var ws = socket;
                    if (ws == null || ws.State != WebSocketState.Open && ws.State != WebSocketState.CloseReceived) return Task.FromResult(0);
                    return operation(ws);
                }).Unwrap();
                sendChain.ContinueWith(t => ReportError(t.Exception.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
                return sendChain;
            }
        }

        internal async Task RunAsync()
        {
            try
            {
                var stream = client.GetStream();
                string key = await ReadHandshakeKeyAsync(stream).ConfigureAwait(false);
                if (key == null)
                {
                    await WriteAsciiAsync(stream, "HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n").ConfigureAwait(false);
                    return;
                }
                string accept;
                using (var sha1 = SHA1.Create())
                {
                    accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + HandshakeGuid)));
                }
                await WriteAsciiAsync(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n").ConfigureAwait(false);
                socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                OnOpen();
                var buffer = new byte[8192];
                var message = new MemoryStream();
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        closing = true;
                        if (socket.State == WebSocketState.CloseReceived)
                        {
                            await Enqueue(ws => ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None)).ConfigureAwait(false);
                        }
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        OnMessage(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    }
                    message.SetLength(0);
                }
            }
            catch (Exception error)
            {
                ReportError(error);
            }
            finally
            {
                closing = true;
                client.Close();
                if (socket != null) OnClose();
            }
        }

        private void ReportError(Exception error)
        {
            if (closing) return;
            try
            {
                OnError(error);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Reads the HTTP upgrade request up to its blank line; the Sec-WebSocket-Key, or
        /// null when the request is not a WebSocket upgrade.</summary>
        private static async Task<string> ReadHandshakeKeyAsync(Stream stream)
        {
            var request = new StringBuilder();
            var one = new byte[1];
            while (request.Length < 16384)
            {
                if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0) return null;
                request.Append((char)one[0]);
                if (request.Length >= 4 && request[request.Length - 1] == '\n' && request.ToString(request.Length - 4, 4) == "\r\n\r\n") break;
            }
            string key = null;
            bool upgrade = false;
            foreach (string line in request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (name.Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase)) key = value;
                if (name.Equals("Upgrade", StringComparison.OrdinalIgnoreCase)) upgrade = value.Equals("websocket", StringComparison.OrdinalIgnoreCase);
            }
            return upgrade ? key : null;
        }

        private static Task WriteAsciiAsync(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }
    }
}

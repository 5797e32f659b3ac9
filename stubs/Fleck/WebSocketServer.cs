// Small replacement for the Fleck WebSocket server library (Fleck is not served on NuGet): the
// members the add-in calls. It accepts TCP clients, answers the HTTP upgrade itself and leaves the
// RFC 6455 framing (masking, fragments, ping/pong, close handshake) to
// System.Net.WebSockets.WebSocketProtocol. Like Fleck, every request path reaches the one handler.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Fleck
{
    public class WebSocketServer : IDisposable
    {
        private readonly Uri location;
        private readonly bool supportDualStack;
        private TcpListener listener;
        private volatile bool disposed;

        public WebSocketServer(string location, bool supportDualStack = true)
        {
            this.location = new Uri(location);
            this.supportDualStack = supportDualStack;
            if (this.location.Scheme != "ws")
            {
                throw new NotSupportedException("Only ws:// locations are served (no certificate support): " + location);
            }
        }

        /// <summary>Listens on the location's address and port; config is called for each new
        /// client before its handshake, to attach the connection's handlers.</summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            IPAddress address = location.Host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(location.Host);
            if (supportDualStack && address.Equals(IPAddress.Any) && Socket.OSSupportsIPv6)
            {
                listener = new TcpListener(IPAddress.IPv6Any, location.Port);
                listener.Server.DualMode = true;
            }
            else
            {
                listener = new TcpListener(address, location.Port);
            }
            listener.Start();
            Task.Run(() => AcceptLoop(config));
        }

        private async Task AcceptLoop(Action<IWebSocketConnection> config)
        {
            while (!disposed)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    if (disposed) return;
                    continue;
                }
                var connection = new WebSocketConnection(client);
                try
                {
                    config(connection);
                }
                catch (Exception)
                {
                    client.Close();
                    continue;
                }
                _ = connection.RunAsync();
            }
        }

        /// <summary>Stops listening; open connections stay until they are closed.</summary>
        public void Dispose()
        {
            disposed = true;
            listener?.Stop();
        }
    }
}

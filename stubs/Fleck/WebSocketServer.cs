// Replacement for the Fleck package's WebSocketServer: a small WebSocket server on a TcpListener, with the
// HTTP upgrade done by hand and the frames handled by System.Net.WebSockets (WebSocket.CreateFromStream).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    public interface IWebSocketConnectionInfo
    {
        Guid Id { get; }
        string ClientIpAddress { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnClose { get; set; }
        Action<byte[]> OnBinary { get; set; }
        Task Send(byte[] message);
        void Close();
        IWebSocketConnectionInfo ConnectionInfo { get; }
    }

    public class WebSocketServer
    {
        private readonly Uri location;
        private TcpListener listener;

        /// <summary>location: "ws://host:port"; host 0.0.0.0 listens on every address.</summary>
        public WebSocketServer(string location)
        {
            this.location = new Uri(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            listener = new TcpListener(IPAddress.Parse(location.Host), location.Port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await listener.AcceptTcpClientAsync();
                    }
                    catch
                    {
                        return; // listener stopped
                    }
                    var conn = new WebSocketConnection(client);
                    config(conn);
                    _ = conn.Run();
                }
            });
        }
    }

    internal class ConnectionInfo : IWebSocketConnectionInfo
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string ClientIpAddress { get; set; }
    }

    internal class WebSocketConnection : IWebSocketConnection
    {
        private readonly TcpClient client;
        private WebSocket socket;
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private int closed;

        public Action OnClose { get; set; }
        public Action<byte[]> OnBinary { get; set; }
        public IWebSocketConnectionInfo ConnectionInfo { get; }
        private bool IsAvailable => socket != null && socket.State == WebSocketState.Open;

        public WebSocketConnection(TcpClient client)
        {
            this.client = client;
            var ep = (IPEndPoint)client.Client.RemoteEndPoint;
            ConnectionInfo = new ConnectionInfo { ClientIpAddress = ep.Address.ToString() };
        }

        internal async Task Run()
        {
            try
            {
                var stream = client.GetStream();
                if (!await Handshake(stream))
                {
                    client.Close();
                    return;
                }
                socket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                var buffer = new byte[64 * 1024];
                while (socket.State == WebSocketState.Open)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        ms.Write(buffer, 0, r.Count);
                    } while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
                    if (r.MessageType == WebSocketMessageType.Close)
                        break;
                    if (r.MessageType == WebSocketMessageType.Binary)
                        OnBinary(ms.ToArray());
                }
            }
            catch
            {
                // connection dropped
            }
            Close();
        }

        // Reads the HTTP upgrade request and answers 101 with the Sec-WebSocket-Accept key (RFC 6455).
        private static async Task<bool> Handshake(NetworkStream stream)
        {
            var header = new StringBuilder();
            var one = new byte[1];
            while (!header.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(one, 0, 1) != 1)
                    return false;
                header.Append((char)one[0]);
            }
            string key = null;
            foreach (var line in header.ToString().Split("\r\n"))
            {
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                    key = line.Substring(18).Trim();
            }
            if (key == null)
                return false;
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var resp = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                                              "Sec-WebSocket-Accept: " + accept + "\r\n\r\n");
            await stream.WriteAsync(resp, 0, resp.Length);
            return true;
        }

        public async Task Send(byte[] message)
        {
            if (!IsAvailable)
                throw new InvalidOperationException("Connection is not open");
            await sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Binary, true, CancellationToken.None);
            }
            finally
            {
                sendLock.Release();
            }
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref closed, 1) == 1)
                return;
            try
            {
                socket?.Abort();
                client.Close();
            }
            catch
            {
            }
            if (socket != null)
                OnClose();
        }
    }
}

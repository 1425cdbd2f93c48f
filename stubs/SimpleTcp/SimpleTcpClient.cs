// Replacement for the SimpleTcp package's SimpleTcpClient (not served by NuGet): a plain TCP client with only the
// members 005 WebReceiverLegacy/Connection.cs uses. Connect() blocks (TimeoutException after
// Settings.ConnectTimeoutSeconds) and raises Events.Connected inside the call; a reader thread raises DataReceived
// once per read and Disconnected when the server closes the link.
using System;
using System.Net.Sockets;
using System.Threading;

namespace SimpleTcp
{
    public class SimpleTcpClientSettings
    {
        public int ConnectTimeoutSeconds { get; set; }
    }

    public class SimpleTcpClientKeepaliveSettings
    {
        public bool EnableTcpKeepAlives { get; set; }
        public int TcpKeepAliveInterval { get; set; }
        public int TcpKeepAliveTime { get; set; }
        public int TcpKeepAliveRetryCount { get; set; }
    }

    public class DataReceivedFromServerEventArgs : EventArgs
    {
        public DataReceivedFromServerEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }

    public class SimpleTcpClientEvents
    {
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler<DataReceivedFromServerEventArgs> DataReceived;

        internal void RaiseConnected(object sender) => Connected?.Invoke(sender, EventArgs.Empty);
        internal void RaiseDisconnected(object sender) => Disconnected?.Invoke(sender, EventArgs.Empty);
        internal void RaiseDataReceived(object sender, DataReceivedFromServerEventArgs e) => DataReceived?.Invoke(sender, e);
    }

    public class SimpleTcpClient : IDisposable
    {
        private readonly string serverIp;
        private readonly int serverPort;
        private readonly object sendLock = new object();
        private TcpClient client;
        private NetworkStream stream;
        private volatile bool disposed;

        public SimpleTcpClientSettings Settings { get; } = new SimpleTcpClientSettings();
        public SimpleTcpClientEvents Events { get; } = new SimpleTcpClientEvents();
        public SimpleTcpClientKeepaliveSettings Keepalive { get; } = new SimpleTcpClientKeepaliveSettings();

        private bool IsConnected => client != null && client.Connected;

        public SimpleTcpClient(string serverIpOrHostname, int port, bool ssl, string pfxCertFilename, string pfxPassword)
        {
            if (string.IsNullOrEmpty(serverIpOrHostname)) throw new ArgumentNullException(nameof(serverIpOrHostname));
            if (port < 0 || port > 65535) throw new ArgumentException("port");
            if (ssl) throw new NotSupportedException("SSL");
            // Resolved here, as the package did: a bad host fails in the constructor.
            System.Net.Dns.GetHostAddresses(serverIpOrHostname);
            serverIp = serverIpOrHostname;
            serverPort = port;
        }

        public void Connect()
        {
            if (disposed) throw new ObjectDisposedException(nameof(SimpleTcpClient));
            if (IsConnected) return;
            var c = new TcpClient();
            if (Keepalive.EnableTcpKeepAlives)
                c.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            try
            {
                if (!c.ConnectAsync(serverIp, serverPort).Wait(TimeSpan.FromSeconds(Settings.ConnectTimeoutSeconds)))
                    throw new TimeoutException("Timeout connecting to " + serverIp + ":" + serverPort);
            }
            catch (AggregateException ae)
            {
                c.Dispose();
                throw ae.InnerException ?? ae;
            }
            catch
            {
                c.Dispose();
                throw;
            }
            c.NoDelay = true;
            client = c;
            stream = c.GetStream();
            new Thread(() => Read(c, stream)) { IsBackground = true }.Start();
            Events.RaiseConnected(this);
        }

        public void Send(byte[] data)
        {
            if (!IsConnected) throw new System.IO.IOException("Not connected to the server.");
            lock (sendLock)
            {
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }

        private void Read(TcpClient c, NetworkStream s)
        {
            var buf = new byte[65536];
            try
            {
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    var data = new byte[n];
                    Buffer.BlockCopy(buf, 0, data, 0, n);
                    Events.RaiseDataReceived(this, new DataReceivedFromServerEventArgs(data));
                }
            }
            catch
            {
            }
            c.Dispose();
            // Raised only for a link the server (or network) ended, not for one closed by Dispose.
            if (!disposed && client == c)
                Events.RaiseDisconnected(this);
        }

        public void Dispose()
        {
            disposed = true;
            client?.Dispose();
            client = null;
        }
    }
}

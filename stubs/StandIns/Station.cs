// Stand-in for the monitoring station (mode 1, "3.X"): a TCP peer on loopback that reads the Contact-ID lines the
// service sends, splits them on 0x14 and answers each with one 0x06 byte (ACKs can be withheld). "moni": the station
// listens and the service connects to it; "sigma": the service listens and the station connects to it.
// `StandIns station moni|sigma <port> [noack] [seconds]`
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns
{
    public class StationStandIn : IDisposable
    {
        private readonly bool listen;
        private readonly int port;
        private readonly List<string> frames = new List<string>();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private TcpListener listener;
        private Socket socket;

        /// <summary>ACK each frame with 0x06; false withholds the ACKs.</summary>
        public volatile bool Ack = true;
        /// <summary>Number of links made with the service so far.</summary>
        public int Links;
        public Action<string> Log = s => { };

        /// <summary>mode "moni": listen on port (service is the client); "sigma": connect to port.</summary>
        public StationStandIn(string mode, int port)
        {
            listen = mode == "moni";
            this.port = port;
        }

        public int Port => listen ? ((IPEndPoint)listener.LocalEndpoint).Port : port;

        public StationStandIn Start()
        {
            if (listen)
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
            }
            new Thread(Run) { IsBackground = true }.Start();
            return this;
        }

        /// <summary>Frames received so far (without the 0x14), oldest first.</summary>
        public List<string> Frames
        {
            get { lock (frames) return new List<string>(frames); }
        }

        /// <summary>Waits until a frame at index >= from satisfies match; returns its index or -1.</summary>
        public int WaitFrame(Func<string, bool> match, int from, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (frames)
            {
                while (true)
                {
                    for (int i = from; i < frames.Count; i++)
                        if (match(frames[i]))
                            return i;
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return -1;
                    Monitor.Wait(frames, left);
                }
            }
        }

        private void Run()
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    Socket s;
                    if (listen)
                    {
                        var t = listener.AcceptSocketAsync(stop.Token).AsTask();
                        t.Wait(stop.Token);
                        s = t.Result;
                    }
                    else
                    {
                        s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        s.Connect(IPAddress.Loopback, port);
                    }
                    s.NoDelay = true;
                    socket?.Close();
                    socket = s;
                    Interlocked.Increment(ref Links);
                    Log("station: link " + s.RemoteEndPoint);
                    new Thread(() => Read(s)) { IsBackground = true }.Start();
                    if (!listen)
                    {
                        // One link at a time when connecting: wait for it to end, then connect again.
                        while (s.Connected && socket == s && !stop.IsCancellationRequested)
                            Thread.Sleep(100);
                    }
                }
                catch
                {
                    if (!stop.IsCancellationRequested)
                        Thread.Sleep(300);
                }
            }
        }

        private void Read(Socket s)
        {
            var buf = new byte[1024];
            var line = new List<byte>();
            try
            {
                int n;
                while ((n = s.Receive(buf)) > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        if (buf[i] != 0x14)
                        {
                            line.Add(buf[i]);
                            continue;
                        }
                        var frame = Encoding.ASCII.GetString(line.ToArray());
                        line.Clear();
                        Log("station: <- " + frame + (Ack ? "  -> 06" : "  (no ack)"));
                        lock (frames)
                        {
                            frames.Add(frame);
                            Monitor.PulseAll(frames);
                        }
                        if (Ack)
                        {
                            s.Send(new byte[] { 0x06 });
                            // The service takes only a read of exactly one 0x06 as an ACK: keep ACKs apart.
                            Thread.Sleep(20);
                        }
                    }
                }
            }
            catch
            {
            }
            Log("station: link closed");
            s.Close();
        }

        public void Dispose()
        {
            stop.Cancel();
            listener?.Stop();
            socket?.Close();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "moni" && args[0] != "sigma"))
            {
                Console.Error.WriteLine("uso: StandIns station moni|sigma <porta> [noack] [segundos]");
                return 2;
            }
            int seconds = 600;
            bool ack = true;
            for (int i = 2; i < args.Length; i++)
            {
                if (args[i] == "noack")
                    ack = false;
                else
                    seconds = int.Parse(args[i]);
            }
            using (var station = new StationStandIn(args[0], int.Parse(args[1])) { Ack = ack, Log = Console.WriteLine }.Start())
            {
                Console.WriteLine("station: " + args[0] + " port " + station.Port + " for " + seconds + " s");
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
            }
            return 0;
        }
    }
}

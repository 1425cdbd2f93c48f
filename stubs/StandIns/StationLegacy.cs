// Stand-in for the monitoring station, mode 2 (legacy "2.X", DRALELIN link): listens on loopback; the service opens
// one TCP link per panel. Answers the 30-byte handshake (0x21 ...) with 0x2B, the keep-alive 0x40 and each 16-byte
// event ('$' ...) with `40 xx` (event answers can be withheld and sent later), records the 64-byte status packets
// (36 A2 02 ...), and sends the station commands `B3 36 cmd ...`: arm/disarm partition, PGM on/off, bypass mask, status.
// `StandIns station dralelin <port> [noack] [seconds]`; stdin lines: arm N | disarm N | pgm on|off N | bypass HEXMASK | status | ack
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns
{
    public class StationLegacyStandIn : IDisposable
    {
        /// <summary>One frame received from the service: its kind ("handshake", "keepalive", "event", "status") and bytes.</summary>
        public class Frame
        {
            public string Kind;
            public byte[] Data;
            public override string ToString() => Kind + " " + (Kind == "event" ? Encoding.ASCII.GetString(Data, 0, 15) : BitConverter.ToString(Data));
        }

        private readonly TcpListener listener;
        private readonly List<Frame> frames = new List<Frame>();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly object sendLock = new object();
        private Socket socket;
        private byte seq;

        /// <summary>Answer events with `40 xx`; false withholds the answers until SendAck().</summary>
        public volatile bool Ack = true;
        public Action<string> Log = s => { };

        public StationLegacyStandIn(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public StationLegacyStandIn Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return this;
        }

        public List<Frame> Frames
        {
            get { lock (frames) return new List<Frame>(frames); }
        }

        /// <summary>Waits for a frame of that kind at index >= from; returns it or null after timeoutMs.</summary>
        public Frame WaitFrame(string kind, int from, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (frames)
            {
                while (true)
                {
                    for (int i = from; i < frames.Count; i++)
                        if (frames[i].Kind == kind)
                            return frames[i];
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return null;
                    Monitor.Wait(frames, left);
                }
            }
        }

        public void Arm(int partition) => Command(0x01, (byte)partition);
        public void Disarm(int partition) => Command(0x02, (byte)partition);
        public void Pgm(int pgm, bool on) => Command(on ? (byte)0x03 : (byte)0x04, (byte)pgm);
        /// <summary>Bit n-1 of the mask (least significant byte first) asks to toggle the bypass of zone n.</summary>
        public void Bypass(uint mask) => Command(0x05, (byte)mask, (byte)(mask >> 8), (byte)(mask >> 16), (byte)(mask >> 24));
        public void Status() => Command(0x18);

        /// <summary>Sends one `40 xx` answer (for a withheld event answer).</summary>
        public void SendAck()
        {
            Send(new byte[] { 0x40, NextSeq() });
        }

        private void Command(byte cmd, params byte[] data)
        {
            var b = new byte[3 + data.Length];
            b[0] = 0xB3;
            b[1] = 0x36;
            b[2] = cmd;
            data.CopyTo(b, 3);
            Log("station2: -> " + BitConverter.ToString(b));
            Send(b);
        }

        private byte NextSeq()
        {
            seq = (byte)(seq % 255 + 1);
            return seq;
        }

        private void Send(byte[] b)
        {
            lock (sendLock)
            {
                socket?.Send(b);
                // The service reads each answer on its own: keep writes apart.
                Thread.Sleep(30);
            }
        }

        private void Accept()
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    var t = listener.AcceptSocketAsync(stop.Token).AsTask();
                    t.Wait(stop.Token);
                    var s = t.Result;
                    s.NoDelay = true;
                    socket = s;
                    Log("station2: link " + s.RemoteEndPoint);
                    new Thread(() => Read(s)) { IsBackground = true }.Start();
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
            var pending = new List<byte>();
            try
            {
                int n;
                while ((n = s.Receive(buf)) > 0)
                {
                    for (int i = 0; i < n; i++)
                        pending.Add(buf[i]);
                    while (pending.Count > 0)
                    {
                        string kind;
                        int len;
                        switch (pending[0])
                        {
                            case 0x21: kind = "handshake"; len = 30; break;
                            case 0x40: kind = "keepalive"; len = 1; break;
                            case (byte)'$': kind = "event"; len = 16; break;
                            case 0x36: kind = "status"; len = 64; break;
                            default: kind = null; len = 1; break;
                        }
                        if (pending.Count < len)
                            break;
                        var f = new Frame { Kind = kind, Data = pending.GetRange(0, len).ToArray() };
                        pending.RemoveRange(0, len);
                        if (kind == null)
                            continue;
                        Log("station2: <- " + f);
                        lock (frames)
                        {
                            frames.Add(f);
                            Monitor.PulseAll(frames);
                        }
                        socket = s;
                        if (kind == "handshake")
                            Send(new byte[] { 0x2B });
                        else if (kind == "keepalive" || (kind == "event" && Ack))
                            Send(new byte[] { 0x40, NextSeq() });
                    }
                }
            }
            catch
            {
            }
            Log("station2: link closed");
            s.Close();
        }

        public void Dispose()
        {
            stop.Cancel();
            listener.Stop();
            socket?.Close();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("uso: StandIns station dralelin <porta> [noack] [segundos]");
                return 2;
            }
            int seconds = 600;
            bool ack = true;
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "noack")
                    ack = false;
                else
                    seconds = int.Parse(args[i]);
            }
            using (var st = new StationLegacyStandIn(int.Parse(args[0])) { Ack = ack, Log = Console.WriteLine }.Start())
            {
                Console.WriteLine("station2: port " + st.Port + " for " + seconds + " s");
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        try
                        {
                            switch (w.Length > 0 ? w[0] : "")
                            {
                                case "arm": st.Arm(int.Parse(w[1])); break;
                                case "disarm": st.Disarm(int.Parse(w[1])); break;
                                case "pgm": st.Pgm(int.Parse(w[2]), w[1] == "on"); break;
                                case "bypass": st.Bypass(uint.Parse(w[1], NumberStyles.HexNumber)); break;
                                case "status": st.Status(); break;
                                case "ack": st.SendAck(); break;
                                default: Console.WriteLine("arm N | disarm N | pgm on|off N | bypass HEXMASK | status | ack"); break;
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("station2: " + e.Message);
                        }
                    }
                }) { IsBackground = true }.Start();
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
            }
            return 0;
        }
    }
}

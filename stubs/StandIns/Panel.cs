// Stand-in for an alarm panel (the device): connects to the receiver's panel WebSocket, logs in with a
// communication password (IV + identity + check block + AES-CMAC), sends events in both layouts, waits for
// the event ACK (3,3) and answers the receiver's commands from a table of replies per (cmd, sub).
// Usage: StandIns panel --url ws://127.0.0.1:8081 [--password 123456] [--uuid 24 hex] [--product 0]
//        [--origin 0] [--event 0|2] [--seconds 10] [--modip 0|2|3 (product 1/3: Contact ID, DRALELIN, Paradox MG/SP)]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StandIns
{
    public partial class PanelStandIn : IDisposable
    {
        // Chave do CMAC do pacote de login (a mesma do receptor)
        private static readonly byte[] CMAC_KEY = new byte[16];

        private readonly ClientWebSocket ws = new ClientWebSocket();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private int packetCounter;

        public string Uuid { get; }
        public byte ProductId { get; }
        public int Origin { get; }
        public string Password { get; }
        public byte[] Mac { get; set; } = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 };
        public byte[] Fw { get; set; } = { 1, 2, 3 };
        public byte ModIp { get; set; }
        public int Zonas => ProductId == 2 ? 32 : 128;
        public int Particoes => ProductId == 2 ? 2 : 8;
        public int Pgms => ProductId == 2 ? 1 : 4;

        /// <summary>Event counters acknowledged by the receiver (cmd 3, sub 3), in arrival order.</summary>
        public BlockingCollection<int> Acks { get; } = new BlockingCollection<int>();
        /// <summary>Every packet received (other than ACKs).</summary>
        public BlockingCollection<byte[]> Received { get; } = new BlockingCollection<byte[]>();
        /// <summary>Reply payload (from byte 7) per (cmd, sub) of a request; null = no reply.</summary>
        public Dictionary<(int cmd, int sub), Func<byte[], (int sub, byte[] payload)?>> Replies { get; }

        public bool IsOpen => ws.State == WebSocketState.Open;

        public PanelStandIn(string uuid, string password = "123456", byte productId = 0, int origin = 0)
        {
            Uuid = uuid;
            Password = password;
            ProductId = productId;
            Origin = origin;
            Replies = DefaultReplies();
        }

        public static int Main(string[] args)
        {
            string Opt(string name, string def)
            {
                int i = Array.IndexOf(args, "--" + name);
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : def;
            }
            var panel = new PanelStandIn(Opt("uuid", "0A0B0C0D0E0F101112131415"), Opt("password", "123456"),
                                         byte.Parse(Opt("product", "0")), int.Parse(Opt("origin", "0")));
            panel.ModIp = byte.Parse(Opt("modip", "0"));
            using (panel)
            {
                if (!panel.Connect(Opt("url", "ws://127.0.0.1:8081")))
                {
                    Console.WriteLine("panel: login refused (connection closed)");
                    return 1;
                }
                Console.WriteLine("panel: logged in as " + panel.Uuid);
                var ev = Opt("event", null);
                if (ev != null)
                {
                    int counter = (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() & 0x7FFFFFF);
                    panel.SendEvent(int.Parse(ev), "1234", 130, false, 1, 3, counter);
                    Console.WriteLine(panel.WaitAck(counter, 10000) ? "panel: event " + counter + " ACKed" : "panel: no ACK for event " + counter);
                }
                var fim = DateTime.Now.AddSeconds(int.Parse(Opt("seconds", "10")));
                while (panel.IsOpen && DateTime.Now < fim)
                    Thread.Sleep(100);
            }
            return 0;
        }

        /// <summary>Connects and logs in; true when the receiver keeps the socket open after the login.</summary>
        public bool Connect(string url, int waitMs = 1000)
        {
            ws.ConnectAsync(new Uri(url), CancellationToken.None).Wait(5000);
            SendRaw(LoginPacket());
            _ = Task.Run(ReceiveLoop);
            var fim = DateTime.Now.AddMilliseconds(waitMs);
            while (DateTime.Now < fim && IsOpen)
                Thread.Sleep(20);
            return IsOpen;
        }

        public byte[] LoginPacket()
        {
            var key = MD5.HashData(Encoding.UTF8.GetBytes(Password));
            var iv = RandomNumberGenerator.GetBytes(16);
            var identidade = new byte[16];
            identidade[0] = ProductId;
            identidade[1] = 1; // hw 1.0
            identidade[2] = 0;
            identidade[3] = (byte)(Origin << 5);
            Convert.FromHexString(Uuid).CopyTo(identidade, 4);

            var packet = new byte[64];
            iv.CopyTo(packet, 0);
            Aes(iv).EncryptEcb(identidade, PaddingMode.None).CopyTo(packet, 16);
            Aes(key).EncryptEcb(Encoding.ASCII.GetBytes("thequickbrownfox"), PaddingMode.None).CopyTo(packet, 32);
            Cmac(CMAC_KEY, packet, 48).CopyTo(packet, 48);
            return packet;
        }

        /// <summary>Event (cmd 3): layout 0 carries a timestamp and the counter at 17, layout 2 the counter at 13.</summary>
        public void SendEvent(int layout, string conta, int codigo, bool restauro, int particao, int zona, int counter, int timestamp = 0)
        {
            var p = new byte[layout == 0 ? 14 : 10];
            int c = Convert.ToInt32(conta, 16);
            p[0] = (byte)c;
            p[1] = (byte)(c >> 8);
            p[2] = (byte)(((codigo & 0x7F) << 1) | (restauro ? 1 : 0));
            p[3] = (byte)(((codigo >> 7) & 7) | ((particao & 0x1F) << 3));
            p[4] = (byte)(((particao >> 5) & 3) | ((zona & 0x3F) << 2));
            p[5] = (byte)((zona >> 6) & 0x0F);
            if (layout == 0)
            {
                BitConverter.GetBytes(timestamp).CopyTo(p, 6);
                BitConverter.GetBytes(counter).CopyTo(p, 10);
            }
            else
            {
                BitConverter.GetBytes(counter).CopyTo(p, 6);
            }
            Send(3, layout, p);
        }

        public bool WaitAck(int counter, int timeoutMs)
        {
            var fim = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < fim)
            {
                if (Acks.TryTake(out int ack, 50) && ack == counter)
                    return true;
            }
            return false;
        }

        public void Send(int cmd, int sub, byte[] payload)
        {
            var msg = new byte[7 + payload.Length];
            msg[0] = (byte)cmd;
            msg[1] = (byte)sub;
            msg[2] = (byte)payload.Length;
            BitConverter.GetBytes(packetCounter++).CopyTo(msg, 3);
            payload.CopyTo(msg, 7);
            SendRaw(msg);
        }

        private void SendRaw(byte[] data)
        {
            sendLock.Wait();
            try
            {
                ws.SendAsync(data, WebSocketMessageType.Binary, true, CancellationToken.None).Wait(5000);
            }
            finally
            {
                sendLock.Release();
            }
        }

        private async Task ReceiveLoop()
        {
            var buf = new byte[64 * 1024];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    int n = 0;
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await ws.ReceiveAsync(new ArraySegment<byte>(buf, n, buf.Length - n), CancellationToken.None);
                        n += r.Count;
                    } while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
                    if (r.MessageType == WebSocketMessageType.Close)
                        break;
                    var data = buf.Take(n).ToArray();
                    if (data[0] == 3 && data[1] == 3)
                    {
                        Acks.Add(BitConverter.ToInt32(data, 8));
                        continue;
                    }
                    Received.Add(data);
                    if (Replies.TryGetValue((data[0], data[1]), out var reply))
                    {
                        var resp = reply(data.Skip(7).ToArray());
                        if (resp != null)
                            Send(data[0], resp.Value.sub, resp.Value.payload);
                    }
                }
            }
            catch
            {
                // socket closed by the receiver
            }
        }

        // Replies the receiver's decoders read: status 0 and a small fixed state.
        private Dictionary<(int, int), Func<byte[], (int, byte[])?>> DefaultReplies()
        {
            var r = new Dictionary<(int, int), Func<byte[], (int, byte[])?>>();
            // get_model (0,1): hw, fw, timestamp at 16, MAC at 25..30, accounts from 31
            r[(0, 1)] = req =>
            {
                var p = new byte[40];
                p[0] = 1; p[1] = 0;
                Fw.CopyTo(p, 2);
                BitConverter.GetBytes((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds()).CopyTo(p, 9);
                Mac.CopyTo(p, 18);
                p[24] = 0x34; p[25] = 0x12; // conta 1234
                return (1, p);
            };
            // get_model of a panel with an IP module (0,2): module id at 12, timestamp at 17
            r[(0, 2)] = req =>
            {
                var p = new byte[28];
                p[0] = 1;
                Fw.CopyTo(p, 2);
                p[5] = ModIp;
                BitConverter.GetBytes((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds()).CopyTo(p, 10);
                Mac.CopyTo(p, 18);
                p[24] = 0x34; p[25] = 0x12;
                return (2, p);
            };
            // get_zonas (1,0): a nibble per zone (8 = present, 4 = open), zone 1 open; then the new-firmware maps
            r[(1, 0)] = req =>
            {
                var p = new byte[Zonas == 128 ? 129 : 33];
                for (int i = 0; i < Zonas / 2; i++)
                    p[1 + i] = 0x88;
                p[1] = 0x8C;
                return (0, p);
            };
            // get_zona (1,1): type 1, partition 1, enabled, wired, battery 100, rssi, name
            r[(1, 1)] = req =>
            {
                var p = new byte[25];
                p[1] = req[0];
                p[2] = 1;
                p[4] = 0x80;
                p[6] = 100;
                p[7] = 40;
                p[8] = 50;
                Encoding.ASCII.GetBytes("Zona " + (req[0] + 1)).CopyTo(p, 9);
                return (1, p);
            };
            r[(1, 4)] = req => (4, new byte[] { 0, req[0], 1 }); // set_bypass
            // get_particoes (2,0): [status|0x40 present, disparada] per partition, partition 1 armed; status 2 (wrong
            // password) unless the request carries the user code 1234
            r[(2, 0)] = req =>
            {
                if (!req.Take(3).SequenceEqual(new byte[] { 0x12, 0x34, 0xFF }))
                    return (0, new byte[] { 2 });
                var p = new byte[1 + 2 * Particoes];
                for (int i = 0; i < Particoes; i++)
                    p[1 + 2 * i] = 0x40;
                p[1] = 0x47;
                return (0, p);
            };
            // get_particao (2,1): enabled, disarmed, account "1234", entry/exit delays
            r[(2, 1)] = req => (1, new byte[] { 0, req[0], 1, 0, 0, (byte)'1', (byte)'2', (byte)'3', (byte)'4', 30, 0, 60, 0, 45, 0 });
            for (int sub = 2; sub <= 5; sub++)
            {
                int s = sub;
                r[(2, s)] = req => (s, new byte[] { 0, req[0] }); // arm/stay/sleep/disarm one partition
            }
            r[(2, 7)] = req => (7, new byte[1 + Particoes]); // all partitions, each status 0
            r[(4, 0)] = req => (1, Encoding.ASCII.GetBytes("TOKEN123456789")); // token
            r[(8, 4)] = req => (4, new byte[] { 0 }); // fw_upload ack
            r[(9, 0)] = req => (0, new byte[] { 120, 125, 130, 130, 135, 140, 30, 33, 35 }); // get_voltages
            // get_pgm (10,2): PGM 1 on
            r[(10, 2)] = req =>
            {
                var p = new byte[1 + Pgms];
                p[1] = 1;
                return (2, p);
            };
            r[(10, 0)] = req => (0, new byte[] { 0, req[req.Length - 2], req[req.Length - 1] }); // set_pgm ([password,] pgm, ativar)
            r[(12, 0)] = req => (0, new byte[Zonas == 128 ? 62 : 14]); // get_status (no troubles)
            AddReplies(r);
            return r;
        }

        private static Aes Aes(byte[] key)
        {
            var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = key;
            return aes;
        }

        // AES-CMAC (RFC 4493) of data[0..length)
        private static byte[] Cmac(byte[] key, byte[] data, int length)
        {
            var aes = Aes(key);
            byte[] k1 = Dobra(aes.EncryptEcb(new byte[16], PaddingMode.None));
            byte[] k2 = Dobra(k1);
            int n = Math.Max(1, (length + 15) / 16);
            bool completo = length > 0 && length % 16 == 0;
            var x = new byte[16];
            for (int i = 0; i < n; i++)
            {
                var bloco = new byte[16];
                int tam = Math.Min(16, length - i * 16);
                Array.Copy(data, i * 16, bloco, 0, tam);
                if (i == n - 1)
                {
                    if (!completo) bloco[tam] = 0x80;
                    var k = completo ? k1 : k2;
                    for (int j = 0; j < 16; j++) bloco[j] ^= k[j];
                }
                for (int j = 0; j < 16; j++) x[j] ^= bloco[j];
                x = aes.EncryptEcb(x, PaddingMode.None);
            }
            return x;
        }

        private static byte[] Dobra(byte[] b)
        {
            var r = new byte[16];
            for (int i = 0; i < 16; i++)
                r[i] = (byte)((b[i] << 1) | (i < 15 ? b[i + 1] >> 7 : 0));
            if ((b[0] & 0x80) != 0) r[15] ^= 0x87;
            return r;
        }

        public void Dispose()
        {
            try
            {
                if (IsOpen)
                    ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000);
            }
            catch
            {
            }
            ws.Dispose();
        }
    }
}

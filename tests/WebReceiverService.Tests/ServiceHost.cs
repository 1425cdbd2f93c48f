using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using StandIns;
using TestSupport;

namespace WebReceiverService.Tests
{
    /// <summary>
    /// The built service as a child process in its own data folder (LORREVIO_PATH) with free loopback ports, and the
    /// monitoring station stand-in on its monitoring port.
    /// </summary>
    public sealed class ServiceHost : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "wrs-" + Guid.NewGuid().ToString("N"));
        public readonly int Http = ChildProcess.FreePort(), Devices = ChildProcess.FreePort(), Monitoring = ChildProcess.FreePort();
        public StationStandIn Station;
        public const string ApiKey = "chave-de-teste";
        private readonly StringBuilder output = new StringBuilder();
        private Process process;

        /// <summary>backup: the station stand-in is the backup server (enabled) and the main server's port is closed.</summary>
        public ServiceHost(string mode = "moni", int disconnectionEventDelay = 5, bool backup = false)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "settings.json"), new JObject
            {
                ["HttpPort"] = Http, ["HttpsPort"] = 0, ["DevicesWebsocketPort"] = Devices,
                ["MainServer"] = "127.0.0.1", ["MainServerPort"] = backup ? ChildProcess.FreePort() : Monitoring, ["SoftwareAutomacao"] = mode,
                ["BackupServer"] = "127.0.0.1", ["BackupServerPort"] = Monitoring, ["EnableBackupPort"] = backup,
                ["DisconnectionEventDelay"] = disconnectionEventDelay, ["ApiKey"] = ApiKey, ["ListenAddress"] = "127.0.0.1",
                ["CloudUrl"] = "http://127.0.0.1:" + ChildProcess.FreePort(), // outside hosts: a closed loopback port
            }.ToString());
            Station = new StationStandIn(mode, Monitoring) { Log = Note };
            if (mode == "moni")
                Station.Start();
            Start();
            if (mode != "moni")
                Station.Start();
        }

        public void Note(string line)
        {
            lock (output)
                output.AppendLine(line);
        }

        public void Start()
        {
            process = ChildProcess.StartService("", Dir, Note);
            var end = DateTime.UtcNow.AddSeconds(60);
            while (!(ChildProcess.Listening(Http) && ChildProcess.Listening(Devices)))
            {
                Check(!process.HasExited && DateTime.UtcNow < end, "service start");
                Thread.Sleep(200);
            }
        }

        public void Stop()
        {
            if (process != null && !process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit(10000);
            }
        }

        /// <summary>Fails with the service's output when cond is false.</summary>
        public void Check(bool cond, string what)
        {
            if (!cond)
                lock (output)
                    throw new Xunit.Sdk.XunitException(what + " failed; service output:\n" + output);
        }

        /// <summary>Waits for a station frame (from index from on) matching prefix; returns its index.</summary>
        public int Frame(string prefix, int from = 0, int timeoutMs = 20000)
        {
            int i = Station.WaitFrame(f => f.StartsWith(prefix), from, timeoutMs);
            Check(i >= 0, "station frame " + prefix);
            return i;
        }

        public long Scalar(string sql, params object[] args)
        {
            using (var c = new SQLiteConnection("Data Source=" + Path.Combine(Dir, "WebReceiver.db")))
            {
                c.Open();
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = sql;
                    for (int i = 0; i < args.Length; i++)
                        cmd.Parameters.AddWithValue("@p" + i, args[i]);
                    return Convert.ToInt64(cmd.ExecuteScalar() ?? -1L);
                }
            }
        }

        /// <summary>GET api/status with a JWT of the seeded admin.</summary>
        public JObject Status()
        {
            using (var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + Http + "/"), Timeout = TimeSpan.FromSeconds(20) })
            {
                var login = http.PostAsync("api/login", new StringContent("{\"user\":\"admin\",\"password\":\"1234\"}", Encoding.UTF8, "application/json")).Result;
                var token = (string)JObject.Parse(login.Content.ReadAsStringAsync().Result)["accessToken"];
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                return JObject.Parse(http.GetStringAsync("api/status").Result);
            }
        }

        /// <summary>The API-key WebSocket (api/ws/auth): collects what the service pushes.</summary>
        public ApiSocket OpenApiSocket()
        {
            var ws = new ClientWebSocket();
            ws.ConnectAsync(new Uri("ws://127.0.0.1:" + Http + "/api/ws/auth?apikey=" + ApiKey), CancellationToken.None).Wait(20000);
            Check(ws.State == WebSocketState.Open, "api websocket");
            return new ApiSocket(ws, this);
        }

        public void Dispose()
        {
            Stop();
            Station.Dispose();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    public sealed class ApiSocket : IDisposable
    {
        private readonly ClientWebSocket ws;
        private readonly ServiceHost host;
        private readonly List<JObject> messages = new List<JObject>();

        public ApiSocket(ClientWebSocket ws, ServiceHost host)
        {
            this.ws = ws;
            this.host = host;
            new Thread(Receive) { IsBackground = true }.Start();
        }

        private void Receive()
        {
            var buf = new byte[65536];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                    if (r.MessageType == WebSocketMessageType.Close)
                        break;
                    var text = Encoding.UTF8.GetString(buf, 0, r.Count);
                    host.Note("ws: " + text);
                    lock (messages)
                    {
                        messages.Add(JObject.Parse(text));
                        Monitor.PulseAll(messages);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>Waits for a pushed message with this cmd that satisfies match.</summary>
        public JObject Wait(string cmd, Func<JObject, bool> match = null, int timeoutMs = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (messages)
            {
                while (true)
                {
                    foreach (var m in messages)
                        if ((string)m["cmd"] == cmd && (match == null || match(m)))
                            return m;
                    var left = end - DateTime.UtcNow;
                    host.Check(left > TimeSpan.Zero, "pushed " + cmd);
                    Monitor.Wait(messages, left);
                }
            }
        }

        public void Send(JObject json)
        {
            ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json.ToString())), WebSocketMessageType.Text, true, CancellationToken.None).Wait(10000);
        }

        public void Dispose()
        {
            ws.Abort();
        }
    }
}

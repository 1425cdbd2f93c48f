using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using CommonLib.Models;
using CommonLib.Settings;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using Newtonsoft.Json.Linq;
using StandIns;
using WebReceiverCore;
using TestSupport;
using Xunit;

namespace WebInterfaceTests
{
    /// <summary>
    /// The web interface as the service runs it (WebInterface.Run) on a free loopback port, in its own data folder, with
    /// the cloud stand-in behind Settings.CloudUrl.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "wi-" + Guid.NewGuid().ToString("N"));
        public readonly int Http = ChildProcess.FreePort(), Devices = ChildProcess.FreePort();
        public readonly CloudStandIn Cloud = new CloudStandIn(0, "admin@example.com", "nu\"vem\\123");
        public readonly BlockingCollection<Evento> Queue = new BlockingCollection<Evento>();
        public readonly HttpClient Client;
        public readonly string Token;
        public int Resets;
        private readonly WebInterface.WebInterface web;

        public Host()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("LORREVIO_PATH", Dir);
            Cloud.Start();
            File.WriteAllText(Path.Combine(Dir, "settings.json"), new JObject
            {
                ["HttpPort"] = Http, ["HttpsPort"] = 0, ["DevicesWebsocketPort"] = Devices, ["MainServerPort"] = ChildProcess.FreePort(),
                ["ListenAddress"] = "127.0.0.1", ["CloudUrl"] = Cloud.Url,
            }.ToString());
            new DatabaseAccess(Dir, "WebReceiver.db").Init();
            var webReceiver = new WebReceiver(Devices, global::CommonLib.Settings.Settings.GetInstance().HashPassword);
            web = new WebInterface.WebInterface(() => Interlocked.Increment(ref Resets));
            web.SetCurrentFolder(AppContext.BaseDirectory);
            web.SetEventQueue(Queue);
            web.SetCentralList(Central.GetListInstance());
            web.SetWebReceiver(webReceiver);
            // As the service routes them: the panels' replies go to the browsers.
            WebReceiver.CommandCallback reply = json => web.SendCommand(json);
            PacketProcess.CommandCallback = reply;
            JsonProcess.CommandCallback = reply;
            web.Run((ushort)Http, 0, false);
            Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + Http) };
            for (var end = DateTime.UtcNow.AddSeconds(30); !Answers(Client) && DateTime.UtcNow < end;)
                Thread.Sleep(200);
            Token = (string)Call("POST", "api/login", new { user = "admin", password = "1234" }, null).Json["accessToken"];
        }

        private static bool Answers(HttpClient client)
        {
            try
            {
                return client.GetAsync("/").Result.StatusCode == HttpStatusCode.OK;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Registers the panel, logs its stand-in in and gives its id (the browser's disp_id).</summary>
        public int Online(PanelStandIn panel, string versaoFw = null)
        {
            CentralController.AddOrUpdate(new CentralObject { Uuid = panel.Uuid, ProductID = panel.ProductId, VersaoFW = versaoFw }, false);
            Assert.True(panel.Connect("ws://127.0.0.1:" + Devices));
            return CentralController.GetIdCentral(panel.Uuid);
        }

        public (int Status, JToken Json) Call(string method, string path, object body, string token)
        {
            return Call(Client, method, path, body, token);
        }

        public static (int Status, JToken Json) Call(HttpClient client, string method, string path, object body, string token)
        {
            var req = new HttpRequestMessage(new HttpMethod(method), path);
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            if (body != null)
                req.Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            var res = client.SendAsync(req).Result;
            var text = res.Content.ReadAsStringAsync().Result;
            return ((int)res.StatusCode, text.StartsWith("{") || text.StartsWith("[") ? JToken.Parse(text) : text);
        }

        public static ClientWebSocket Socket(int port, string path, string token)
        {
            var ws = new ClientWebSocket();
            if (token != null)
            {
                // Sent as "Sec-WebSocket-Protocol: jwt, <token>", the form the browser page uses.
                ws.Options.AddSubProtocol("jwt");
                ws.Options.AddSubProtocol(token);
            }
            ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/" + path), CancellationToken.None).Wait(10000);
            return ws;
        }

        /// <summary>Sends msg and returns the next message (with cmd == expect, when given).</summary>
        public static JObject Ask(ClientWebSocket ws, object msg, string expect = null)
        {
            ws.SendAsync(Encoding.UTF8.GetBytes(JObject.FromObject(msg).ToString()), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            var buf = new byte[16384];
            while (true)
            {
                var got = ws.ReceiveAsync(buf, new CancellationTokenSource(10000).Token).Result;
                var reply = JObject.Parse(Encoding.UTF8.GetString(buf, 0, got.Count));
                if (expect == null || (string)reply["cmd"] == expect)
                    return reply;
            }
        }

        public void Dispose()
        {
            Cloud.Dispose();
            web.Stop();
            Client.Dispose();
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }

    [Collection("web")]
    public class WebApiTests
    {
        private readonly Host host;

        public WebApiTests(Host host)
        {
            this.host = host;
        }

        private (int Status, JToken Json) Call(string method, string path, object body = null) => host.Call(method, path, body, host.Token);

        [Fact]
        public void Login_IssuesTokenForAdminAndRefusesWrongPassword()
        {
            var ok = host.Call("POST", "api/login", new { user = "admin", password = "1234" }, null);
            Assert.Equal(200, ok.Status);
            Assert.True((bool)ok.Json["authenticated"]);
            var me = host.Call("GET", "api/usuario", null, (string)ok.Json["accessToken"]);
            Assert.Equal("admin", (string)me.Json["login"]);
            Assert.Equal("Administrador", (string)me.Json["privileges"]);

            var bad = host.Call("POST", "api/login", new { user = "admin", password = "4321" }, null);
            Assert.Equal(400, bad.Status);
            Assert.Equal("Invalid user", (string)bad.Json["message"]);
            Assert.Equal(401, host.Call("GET", "api/usuario", null, null).Status);
        }

        [Fact]
        public void UserPassword_ChangedWhenOldOneIsRight()
        {
            var original = UserController.GetUser("admin");
            try
            {
                Assert.Equal(400, Call("POST", "api/usuario/password", new { oldPass = "0000", newPass = "segredo" }).Status);
                Assert.Equal(400, Call("POST", "api/usuario/password", new { oldPass = "1234", newPass = "curta" }).Status);
                var res = Call("POST", "api/usuario/password", new { oldPass = "1234", newPass = "segredo" });
                Assert.Equal("Senha alterada com sucesso", (string)res.Json["message"]);
                Assert.Equal(200, host.Call("POST", "api/login", new { user = "admin", password = "segredo" }, null).Status);
                Assert.Equal(400, host.Call("POST", "api/login", new { user = "admin", password = "1234" }, null).Status);
            }
            finally
            {
                UserController.UpdateUser(original);
            }
        }

        [Fact]
        public void Status_CountsQueuedEventsAndRegisteredPanels()
        {
            CentralController.AddOrUpdate(new CentralObject { Uuid = "status-1", ProductID = 0 }, false);
            host.Queue.Add(new Evento { Uuid = "status-1" });
            var home = Call("GET", "api/home/status").Json;
            Assert.Equal(host.Queue.Count, (int)home["pendingMessages"]);
            Assert.Equal(CentralController.GetCount(), (int)home["totalModules"]);

            var status = Call("GET", "api/status");
            Assert.Equal(200, status.Status);
            Assert.NotNull(status.Json["monitoring"]);
        }

        [Fact]
        public void Events_ListedThenPurgedBeforeADate()
        {
            CentralController.AddOrUpdate(new CentralObject { Uuid = "evento-1", ProductID = 0 }, false);
            var evento = new Evento { Uuid = "evento-1", Conta = "4321", Event = "1130", Particao = 1, Zona = 5 };
            Assert.True(EventController.SaveEventToDB(ref evento, 0));
            Assert.Contains(Call("GET", "api/evento").Json, e => (string)e["conta"] == "4321");

            var tomorrow = DateTime.Now.AddDays(1).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            var purge = Call("POST", "api/settings/eventos/delete", new { data = tomorrow });
            Assert.Equal("1 evento removido", (string)purge.Json["success"]);
            Assert.Empty(Call("GET", "api/evento").Json);
            // A second purge with the same date: its list is added to that date's backup.
            evento = new Evento { Uuid = "evento-1", Conta = "8765", Event = "1130", Particao = 1, Zona = 5 };
            Assert.True(EventController.SaveEventToDB(ref evento, 0));
            Assert.Equal("1 evento removido", (string)Call("POST", "api/settings/eventos/delete", new { data = tomorrow }).Json["success"]);
            Assert.Empty(Call("GET", "api/evento").Json);
            var backup = File.ReadAllText(Path.Combine(host.Dir, "backup", $"eventos {DateTime.Now.AddDays(1):yyyy-MM-dd}.log"));
            Assert.Contains("4321", backup);
            Assert.Contains("8765", backup);
            Assert.Equal("Data inválida", (string)Call("POST", "api/settings/eventos/delete", new { data = "2020-01-01" }).Json["message"]);
        }

        [Fact]
        public void Network_SavedReadBackAndAsksRestart()
        {
            int https = ChildProcess.FreePort(), resets = host.Resets;
            var set = Call("POST", "api/settings/network/update", new { httpPort = host.Http, httpsEnabled = true, httpsPort = https, httpsRedirection = false });
            Assert.True((bool)set.Json["reset"]);
            Assert.Equal(resets + 1, host.Resets);

            var got = Call("GET", "api/settings/network").Json;
            Assert.Equal(https, (int)got["httpsPort"]);
            // What GET gives can be posted back as it is.
            Assert.False((bool)Call("POST", "api/settings/network/update", got).Json["reset"]);
            Assert.Equal(400, Call("POST", "api/settings/network/update", new { httpPort = https, httpsEnabled = true, httpsPort = https, httpsRedirection = false }).Status);
        }

        [Fact]
        public void Monitoring_ServerModeNeedsNoBackupFields()
        {
            int port = ChildProcess.FreePort();
            var set = Call("POST", "api/settings/monitoring/update", new { monitoring = "server", monitoringPort = port, keepAlive = "1011" });
            Assert.Equal(200, set.Status);
            Assert.True((bool)set.Json["reset"]);
            var got = Call("GET", "api/settings/monitoring").Json;
            Assert.Equal("server", (string)got["monitoring"]);
            Assert.Equal(port, (int)got["monitoringPort"]);
            Assert.Equal("sigma", Settings.GetInstance().SoftwareAutomacao);

            var client = new { monitoring = "client", monitoringURL = "127.0.0.1", enableBackupPort = false, monitoringPort = port, keepAlive = "" };
            Assert.Equal("String de keepAlive inválida", (string)Call("POST", "api/settings/monitoring/update", client).Json["message"]);
            Assert.Equal("sigma", Settings.GetInstance().SoftwareAutomacao);
        }

        [Fact]
        public void WebReceiv_OnlyTheStartOptionAsksRestart()
        {
            bool start = !Settings.GetInstance().InicializaWbxWin;
            var set = Call("POST", "api/settings/webreceiv/update", new { inicializaWebxWin = start, descartaEvt412Paradox = true, descartaEvt354Paradox = false });
            Assert.True((bool)set.Json["reset"]);
            set = Call("POST", "api/settings/webreceiv/update", new { inicializaWebxWin = start, descartaEvt412Paradox = false, descartaEvt354Paradox = true });
            Assert.False((bool)set.Json["reset"]);
            var got = Call("GET", "api/settings/webreceiv").Json;
            Assert.Equal(start, (bool)got["inicializaWebxWin"]);
            Assert.True((bool)got["descartaEvt354Paradox"]);
        }

        [Fact]
        public void CentralConfig_PortDelayAndCommPasswords()
        {
            int port = ChildProcess.FreePort();
            var set = Call("POST", "api/settings/centralConfig", new { tcpPort = port, discEventDelay = 7 });
            Assert.True((bool)set.Json["reset"]);
            Assert.Equal(400, Call("POST", "api/settings/centralConfig", new { tcpPort = port, discEventDelay = 61 }).Status);

            Assert.Equal(200, Call("POST", "api/settings/commPassword", new { password = "abcdef" }).Status);
            Assert.Equal(400, Call("POST", "api/settings/commPassword", new { password = "abc" }).Status);
            Assert.Equal(200, Call("POST", "api/settings/commDefaultPassword", new { passwordDefault = true }).Status);
            var got = Call("GET", "api/settings/centralConfig").Json;
            Assert.Equal(port, (int)got["tcpPort"]);
            Assert.Equal(7, (int)got["discEventDelay"]);
            Assert.Equal("abcdef", (string)got["password"]);
            Assert.True((bool)got["passwordDefault"]);
        }

        [Fact]
        public void ApiKey_OpensAndClosesTheAutomationSocket()
        {
            var key = (string)Call("GET", "api/settings/genNewApiKey").Json["apikey"];
            Assert.Equal(key, (string)Call("GET", "api/settings/apiKey").Json["apikey"]);
            using (var ws = Host.Socket(host.Http, "api/ws/auth?apikey=" + key, null))
            {
                var id = (string)Host.Ask(ws, new { cmd = "get_conn_id" })["connId"];
                Assert.NotEqual(Guid.Empty, Guid.Parse(id));
            }
            Assert.Equal(400, Host.Call(host.Client, "GET", "api/ws/auth?apikey=errada", null, null).Status);

            Assert.Equal("ok", (string)Call("GET", "api/settings/delApiKey").Json["message"]);
            var off = Host.Call(host.Client, "GET", "api/ws/auth?apikey=" + key, null, null);
            Assert.Equal("Interface de comandos desabilitada", (string)off.Json["message"]);
        }

        [Fact]
        public void Cloud_AccountStoredAfterSignInThenPanelJoinedWithItsToken()
        {
            var bad = Call("POST", "api/settings/cloud", new { email = "admin@example.com", password = "errada" });
            Assert.Equal("Login inválido", (string)bad.Json["message"]);
            Assert.Equal("Email inválido", (string)Call("POST", "api/settings/cloud", new { email = "admin", password = "x" }).Json["message"]);
            Assert.Equal("ok", (string)Call("POST", "api/settings/cloud", new { email = "admin@example.com", password = "nu\"vem\\123" }).Json["message"]);
            Assert.Equal("admin@example.com", (string)Call("GET", "api/settings/cloud").Json["email"]);
            var credencial = new Lorrevio.Cloud.CloudCredential();
            Assert.True(credencial.SetCredentials("admin@example.com", "nu\"vem\\123") && credencial.HasCredentials);

            using (var panel = new PanelStandIn("0A0B0C0D0E0F101112131499"))
            using (var ws = Host.Socket(host.Http, "api/ws", host.Token))
            {
                int id = host.Online(panel);
                var join = Host.Ask(ws, new { cmd = "cloud_join", disp_id = id }, "cloud_join");
                Assert.Equal("ok", (string)join["result"]);
                Assert.Equal(id, (int)join["disp_id"]);
                Assert.Equal(new[] { "TOKEN123456789" }, host.Cloud.Pins);
            }
        }

        [Fact]
        public void MasterPassword_FourOrSixDigits()
        {
            Assert.Equal("ok", (string)Call("POST", "api/password", new { password = "4321" }).Json["message"]);
            Assert.Equal("4321", Settings.GetInstance().GetPassword());
            Assert.Equal(400, Call("POST", "api/password", new { password = "12a4" }).Status);
            Assert.Equal(400, Call("POST", "api/password", new { password = "12345" }).Status);
            Assert.Equal("4321", Settings.GetInstance().GetPassword());
        }

        [Fact]
        public void StaticLabels_ServedWithoutLogin()
        {
            var zones = host.Call("GET", "api/static/zones", null, null);
            Assert.Equal(Const.TIPO_ARRAY_WEB.Count, ((JArray)zones.Json["tipo"]).Count);
            Assert.NotEmpty(host.Call("GET", "api/static/partitions", null, null).Json["autoArmModes"]);
            Assert.NotEmpty(host.Call("GET", "api/static/users", null, null).Json["permissions"]);
            Assert.NotEmpty(host.Call("GET", "api/static/pgm", null, null).Json["pgmActivation"]);
        }

        [Fact]
        public void BrowserSocket_ListsPanelsAndGivesConnectionId()
        {
            CentralController.AddOrUpdate(new CentralObject { Uuid = "ws-1", ProductID = 2 }, false);
            using (var ws = Host.Socket(host.Http, "api/ws", host.Token))
            {
                Assert.Equal("jwt", ws.SubProtocol);
                var list = Host.Ask(ws, new { cmd = "list_centrais" });
                Assert.Equal(CentralController.GetCount(), ((JArray)list["result"]).Count);
                Assert.Contains(list["result"], c => (string)c["modelo"] == "Lorrevio-CWR-32" && c["central"]["uuid"] == null);
                var id = Host.Ask(ws, new { cmd = "get_conn_id" });
                Assert.NotEqual(Guid.Empty, Guid.Parse((string)id["connId"]));
                Assert.Equal("wrong_cmd", (string)Host.Ask(ws, new { devId = 1 })["cmd"]);
            }
            Assert.ThrowsAny<Exception>(() => Host.Socket(host.Http, "api/ws", null));
        }
    }
}

namespace WebInterfaceTests
{
    public class ServiceTests
    {
        /// <summary>The built service (006) as a child process in its own data folder, serving the API on HttpPort.</summary>
        [Fact]
        public void Service_ServesApiOnHttpPortAndExitsNonZeroWhenASettingAsksRestart()
        {
            var dir = Path.Combine(Path.GetTempPath(), "wis-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            int http = ChildProcess.FreePort();
            File.WriteAllText(Path.Combine(dir, "settings.json"), new JObject
            {
                ["HttpPort"] = http, ["HttpsPort"] = 0, ["DevicesWebsocketPort"] = ChildProcess.FreePort(), ["MainServerPort"] = ChildProcess.FreePort(),
                ["ListenAddress"] = "127.0.0.1",
            }.ToString());

            using (var service = ChildProcess.StartService("", dir, _ => { }))
            using (var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + http) })
            {
                try
                {
                    string token = null;
                    for (var end = DateTime.UtcNow.AddSeconds(60); token == null && DateTime.UtcNow < end && !service.HasExited; Thread.Sleep(300))
                    {
                        try
                        {
                            token = (string)Host.Call(client, "POST", "api/login", new { user = "admin", password = "1234" }, null).Json["accessToken"];
                        }
                        catch (AggregateException)
                        {
                        }
                    }
                    Assert.NotNull(token);
                    Assert.Contains("WebReceiver", (string)Host.Call(client, "GET", "/", null, null).Json);

                    var res = Host.Call(client, "POST", "api/settings/webreceiv/update", new { inicializaWebxWin = true, descartaEvt412Paradox = false, descartaEvt354Paradox = false }, token);
                    Assert.True((bool)res.Json["reset"]);
                    Assert.True(service.WaitForExit(15000));
                    Assert.NotEqual(0, service.ExitCode);
                }
                finally
                {
                    if (!service.HasExited)
                        service.Kill(true);
                    Directory.Delete(dir, true);
                }
            }
        }
    }
}

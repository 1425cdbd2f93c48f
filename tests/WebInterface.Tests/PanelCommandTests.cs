using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonLib.Models;
using Lorrevio.Database;
using Newtonsoft.Json.Linq;
using StandIns;
using WebReceiverCore;
using Xunit;

namespace WebInterfaceTests
{
    // Panel commands as the browser sends them: JSON with disp_id on /api/ws -> WebSocketProcess ->
    // WebReceiver.SendCommand -> panel stand-in on loopback -> the receiver's decoder -> the reply on the socket.
    [Collection("web")]
    public sealed class PanelCommandTests : IDisposable
    {
        private readonly Host host;
        private readonly ClientWebSocket ws;
        private readonly BlockingCollection<JObject> respostas = new BlockingCollection<JObject>();

        public PanelCommandTests(Host host)
        {
            this.host = host;
            ws = Host.Socket(host.Http, "api/ws", host.Token);
            _ = Task.Run(async () =>
            {
                var buf = new byte[1 << 16];
                try
                {
                    while (true)
                    {
                        int n = 0;
                        WebSocketReceiveResult r;
                        do
                        {
                            r = await ws.ReceiveAsync(new ArraySegment<byte>(buf, n, buf.Length - n), CancellationToken.None);
                            n += r.Count;
                        } while (!r.EndOfMessage);
                        respostas.Add(JObject.Parse(Encoding.UTF8.GetString(buf, 0, n)));
                    }
                }
                catch (Exception)
                {
                    // socket closed at the end of the test
                }
            });
        }

        public void Dispose()
        {
            ws.Dispose();
        }

        // Registers the panel and logs its stand-in in.
        private PanelStandIn Painel(string uuid, byte produto = 0, byte modIp = 0)
        {
            var p = new PanelStandIn(uuid, productId: produto) { ModIp = modIp };
            host.Online(p);
            return p;
        }

        // The panel's id in the database: the browser's disp_id.
        private static int Id(PanelStandIn p) => CentralController.GetIdCentral(p.Uuid);

        // Sends the command to the panel (with password 1234) and returns the first reply named `resposta` that follows it.
        private JObject Cmd(PanelStandIn p, string json, string resposta, int ms = 4000)
        {
            var j = JObject.Parse(json);
            j["disp_id"] = Id(p);
            j["password"] ??= "1234";
            while (respostas.TryTake(out _)) { }
            ws.SendAsync(Encoding.UTF8.GetBytes(j.ToString()), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            var fim = DateTime.Now.AddMilliseconds(ms);
            while (respostas.TryTake(out var r, Math.Max(0, (int)(fim - DateTime.Now).TotalMilliseconds)))
            {
                if ((string)r["cmd"] == resposta)
                    return r;
            }
            throw new Xunit.Sdk.XunitException("no " + resposta + " reply to " + json);
        }

        private static string[] Status(JObject r) => r["result"].Select(x => (string)x["status"]).ToArray();

        [Fact]
        public void Partitions_StatusOneAndAll_ArmAndDisarm()
        {
            using var p = Painel("1A0B0C0D0E0F101112131415");
            var todas = Cmd(p, "{'cmd':'get_particoes'}", "get_status_particoes");
            Assert.Equal(Id(p), (int)todas["disp_id"]);
            Assert.Equal(new[] { "armada" }.Concat(Enumerable.Repeat("desarmada", 7)), Status(todas));
            var uma = Cmd(p, "{'cmd':'get_particao','particao':2}", "get_particao");
            Assert.Equal((2, true, "desarmada", "1234", 45), ((int)uma["particao"], (bool)uma["ativada"], (string)uma["status"], (string)uma["conta"], (int)uma["t_saida"]));
            var arme = Cmd(p, "{'cmd':'arma_particao','id':2,'modo':'stay','option':['instant']}", "update_partition");
            Assert.Equal((2, "stay"), ((int)arme["part"], (string)arme["status"]));
            var desarme = Cmd(p, "{'cmd':'desarma_particao','id':255}", "update_partition");
            Assert.Equal(Enumerable.Repeat("desarmada", 8), Status(desarme));
        }

        [Fact]
        public void Errors_WrongPasswordBadPartitionUnknownCmd_OfflineAndUnknownPanel()
        {
            using var p = Painel("250B0C0D0E0F101112131415");
            Assert.Equal("wrong password", (string)Cmd(p, "{'cmd':'get_particoes','password':'9999'}", "password")["error"]);
            var invalida = Cmd(p, "{'cmd':'arma_particao','id':9}", "update_partition");
            Assert.Equal(("invalid", Id(p)), ((string)invalida["error"], (int)invalida["disp_id"]));
            Assert.DoesNotContain(p.Received, x => x[0] == 2 && x[1] != 0); // nothing armed
            Cmd(p, "{'cmd':'xyz'}", "wrong_cmd");

            // Registered but not connected; then not registered at all (disp_id -1).
            var desligado = new PanelStandIn("cmd-offline");
            CentralController.AddOrUpdate(new CentralObject { Uuid = desligado.Uuid, ProductID = 0 }, false);
            Assert.Equal(Id(desligado), (int)Cmd(desligado, "{'cmd':'get_particoes'}", "disp_offline")["disp_id"]);
            Cmd(new PanelStandIn("desconhecido"), "{'cmd':'get_particoes'}", "disp_not_found");
        }

        [Fact]
        public void Zones_StatusOneZoneAndBypass()
        {
            using var p = Painel("1B0B0C0D0E0F101112131415");
            var zonas = Cmd(p, "{'cmd':'get_zonas'}", "get_status_zonas");
            Assert.Equal(128, zonas["result"].Count());
            Assert.Equal(("aberta", "fechada"), (Status(zonas)[0], Status(zonas)[1]));
            var zona = Cmd(p, "{'cmd':'get_zona','id_zona':3}", "get_zona");
            Assert.Equal((3, "imediata", 1, "Zona 3", true), ((int)zona["zona"], (string)zona["tipo"], (int)zona["particao"], (string)zona["name"], (bool)zona["enabled"]));
            var bypass = Cmd(p, "{'cmd':'set_bypass','zona':2}", "bypass");
            Assert.Equal((2, true), ((int)bypass["zona"], (bool)bypass["bypassed"]));
        }

        [Fact]
        public void Pgm_GetAndSet()
        {
            using var p = Painel("1C0B0C0D0E0F101112131415");
            var pgms = Cmd(p, "{'cmd':'get_pgm'}", "get_pgm");
            Assert.Equal(new[] { true, false, false, false }, pgms["result"].Select(x => (bool)x["ativada"]));
            var set = Cmd(p, "{'cmd':'set_pgm','pgm':2,'ativar':false}", "update_pgm");
            Assert.Equal((2, false, Id(p)), ((int)set["pgm"], (bool)set["ativada"], (int)set["disp_id"]));
        }

        [Fact]
        public void StatusVoltagesToken_ThenDisconnect()
        {
            using var p = Painel("1D0B0C0D0E0F101112131415");
            var status = Cmd(p, "{'cmd':'get_status'}", "get_status");
            Assert.Equal(("ok", "ok", "ok"), ((string)status["systemBattery"][0], (string)status["communication"][0], (string)status["powerSupply"]));
            Assert.Empty(status["zoneTamper"]);
            var v = Cmd(p, "{'cmd':'get_voltages'}", "get_voltages");
            Assert.Equal((12.5, 13.5), ((double)v["v12"], (double)v["vbat"]));
            Assert.Equal("TOKEN123456789", (string)Cmd(p, "{'cmd':'token'}", "token")["token"]);

            ws.SendAsync(Encoding.UTF8.GetBytes("{'cmd':'disconnect','disp_id':" + Id(p) + "}"), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            for (int i = 0; i < 250 && p.IsOpen; i++)
                System.Threading.Thread.Sleep(20);
            Assert.False(p.IsOpen);
        }

        [Fact]
        public void ConfigGets_EachAreaDecoded()
        {
            using var p = Painel("1F0B0C0D0E0F101112131415");
            // Zone 4 (a 915 MHz magnetic sensor) answers with the shortest reply: 31 bytes, the name last.
            var zona = p.Replies[(0x80, 0)];
            p.Replies[(0x80, 0)] = req => (0, zona(req).Value.payload.Take(req[0] == 3 ? 24 : 99).ToArray());
            (string req, string campo, JToken valor)[] casos =
            {
                ("{'cmd':'config_zona_get','zona':2}", "nome", "Zona 2"),
                ("{'cmd':'config_zona_get','zona':4}", "nome", "Zona 4"),
                ("{'cmd':'config_part_get','particao':1}", "delaySaida", 45),
                ("{'cmd':'config_user_get','user':1}", "privilege", "mestre"),
                ("{'cmd':'config_user_get','user':2}", "user", 2),
                ("{'cmd':'config_user_get','user':2}", "remote.button[0].name", "cadeado fechado"),
                ("{'cmd':'config_pgm_get','pgm':1}", "pulseDuration", 5),
                ("{'cmd':'config_bell_get','bell':2}", "deviceID", 0x030201),
                ("{'cmd':'config_keypad_get','keypad':1}", "displayMsgLine1", "Lorrevio"),
                ("{'cmd':'config_network_get'}", "ip", "192.168.0.50"),
                ("{'cmd':'config_time_get_timezone'}", "timezone", -3),
                ("{'cmd':'config_system_get'}", "periodicTestInterval", 60),
                ("{'cmd':'config_privilege_get'}", "privilege", "mestre"),
                ("{'cmd':'config_monitoring_get'}", "monitM1Porta", "9001"),
            };
            foreach (var (req, campo, valor) in casos)
            {
                string cmd = (string)JObject.Parse(req)["cmd"];
                var r = Cmd(p, req, cmd);
                Assert.True(JToken.DeepEquals(valor, r.SelectToken(campo)), cmd + ": " + r.SelectToken(campo));
                Assert.Equal(Id(p), (int)r["disp_id"]);
            }
        }

        [Fact]
        public void ConfigSetsAndResets_ReachThePanel_ValuesReadBack()
        {
            using var p = Painel("200B0C0D0E0F101112131415");
            Assert.Equal("ok", (string)Cmd(p, "{'cmd':'config_zona_set','zona':2,'tipo':'temporizada','particao':1,'nome':'Porta'}", "config_zona_set")["result"]);
            var frame = p.Received.Last(x => x[0] == 0x80);
            Assert.Equal(new byte[] { 1, 0x12, 0x34, 0xFF }, frame.Skip(7).Take(4));
            Assert.Equal("ok", (string)Cmd(p, "{'cmd':'config_part_reset','particao':1}", "config_part_reset")["result"]);
            // Only button 0 has partitions: one [FF, mask] block, then the name.
            Cmd(p, "{'cmd':'config_user_set','user':2,'remote':[{'id':0,'function':'armar','partitions':[1]},{'id':3,'function':'desarmar'}],'nome':'Ana'}", "config_user_set");
            var user = p.Received.Last(x => x[0] == 0x82).Skip(7).ToArray();
            int nome = user.Length - 16;
            Assert.Equal(new byte[] { 0xFF, 1, (byte)'A' }, user.Skip(nome - 2).Take(3));
            var bind = Cmd(p, "{'cmd':'config_user_bind','user':2}", "config_user_bind");
            Assert.Equal(("ok", 2), ((string)bind["result"], (int)bind["user"]));
            Cmd(p, "{'cmd':'config_user_set','user':2,'userPassword':'12345'}", "wrong_cmd");

            Cmd(p, "{'cmd':'config_time_set_ntp','ntp':'a.ntp.servidor.test'}", "config_time_set_ntp");
            Assert.Equal("a.ntp.servidor.test", (string)Cmd(p, "{'cmd':'config_time_get_ntp'}", "config_time_get_ntp")["url"]);

            var mon = Cmd(p, "{'cmd':'config_monitoring_set','monitM1Url':'10.0.0.9'}", "config_monitoring_set", 6000);
            Assert.Equal(("ok", Id(p)), ((string)mon["result"], (int)mon["disp_id"]));
            Assert.Equal("10.0.0.9", (string)Cmd(p, "{'cmd':'config_monitoring_get'}", "config_monitoring_get")["monitM1Url"]);
            // Model 0 below firmware 1024 ends its read at 25 with the cellular values it read.
            Central.GetCentral(p.Uuid)[0].VersaoFW = "0.3.0";
            Cmd(p, "{'cmd':'config_monitoring_set','monitGPRS_APN':'apn.test'}", "config_monitoring_set", 6000);
            Assert.Equal("apn.test", (string)Cmd(p, "{'cmd':'config_monitoring_get'}", "config_monitoring_get")["monitGPRS_APN"]);
        }

        [Fact]
        public void ConfigSetsAndResets_EveryArea_ReplyComesBack()
        {
            using var p = Painel("260B0C0D0E0F101112131415");
            (string req, string resposta)[] casos =
            {
                ("{'cmd':'config_zona_reset_all'}", "config_zona_reset_all"),
                ("{'cmd':'config_part_set','particao':1,'nome':'Sala'}", "config_part_set"),
                ("{'cmd':'config_user_reset','user':2}", "config_user_reset"),
                ("{'cmd':'config_pgm_set','pgm':1,'contact':'NA'}", "config_pgm_set"),
                ("{'cmd':'config_pgm_reset','pgm':1}", "config_pgm_reset"),
                ("{'cmd':'config_pgm_reset_all'}", "config_pgm_reset_all"),
                ("{'cmd':'config_bell_set','bell':1,'enable':true}", "config_bell_set"),
                ("{'cmd':'config_keypad_bind','keypad':1}", "config_keypad_bind"),
                ("{'cmd':'config_network_set','ip':'192.168.0.60'}", "config_network_set"),
                ("{'cmd':'config_network_reset'}", "config_network_reset"),
                ("{'cmd':'config_time_set_time','timestamp':1700000000}", "config_time_set_time"),
                ("{'cmd':'config_system_set','resetLock':true}", "config_system_set"),
                ("{'cmd':'config_monitoring_reset'}", "config_monitoring_reset"),
            };
            foreach (var (req, resposta) in casos)
                Assert.Equal("ok", (string)Cmd(p, req, resposta)["result"]);
        }

        [Fact]
        public void Monitoring_Product2Fw0_4_5_OneGetAfterTheWholeChain_NoKey34Set()
        {
            using var p = Painel("240B0C0D0E0F101112131415", 2);
            Central.GetCentral(p.Uuid)[0].VersaoFW = "0.4.5";
            Assert.Equal(false, (bool)Cmd(p, "{'cmd':'config_monitoring_get'}", "config_monitoring_get")["monitM1DRALELINMode"]);
            Thread.Sleep(500);
            Assert.DoesNotContain(respostas, r => (string)r["cmd"] == "config_monitoring_get");
            // This model takes the "sem senha" flags (key 34) from firmware 0.4.10 on: not sent to 0.4.5.
            Cmd(p, "{'cmd':'config_monitoring_set','monitM1SemSenha':true,'monitM2SemSenha':true}", "config_monitoring_set", 6000);
            Assert.DoesNotContain(p.Received, x => x[0] == 0x85 && x[1] == 34);
        }

        [Fact]
        public void ParadoxModule_LoginThenArmZonesBypass()
        {
            using var p = Painel("210B0C0D0E0F101112131415", 3, 3);
            Assert.EndsWith("(Paradox MG/SP)", (string)Cmd(p, "{'cmd':'get_model'}", "get_model")["model"]);
            var desarme = Cmd(p, "{'cmd':'desarma_particao','id':1}", "update_partition", 6000);
            Assert.Equal((1, "desarmada"), ((int)desarme["part"], (string)desarme["status"]));
            Assert.Equal(new[] { "desarmada", "desarmada" }, Status(Cmd(p, "{'cmd':'get_particoes'}", "get_status_particoes")));
            // An unknown mode and a zone out of 1..32 are refused under the reply names.
            Assert.Equal("wrong_cmd", (string)Cmd(p, "{'cmd':'arma_particao','id':1,'modo':'xyz'}", "update_partition")["error"]);
            Assert.Equal("wrong_cmd", (string)Cmd(p, "{'cmd':'set_bypass','zona':33}", "bypass")["error"]);
            var bypass = Cmd(p, "{'cmd':'set_bypass','zona':2}", "bypass");
            Assert.Equal((2, true), ((int)bypass["zona"], (bool)bypass["bypassed"]));
            var zonas = Cmd(p, "{'cmd':'get_zonas'}", "get_status_zonas");
            Assert.Equal(("aberta", false, true), (Status(zonas)[0], (bool)zonas["result"][0]["bypass"], (bool)zonas["result"][1]["bypass"]));
            var pgm = Cmd(p, "{'cmd':'set_pgm','pgm':2,'ativar':true}", "update_pgm");
            Assert.Equal((2, true), ((int)pgm["pgm"], (bool)pgm["ativada"]));
        }

        [Fact]
        public void DralelinModule_PartitionsArmZones()
        {
            using var p = Painel("220B0C0D0E0F101112131415", 3, 2);
            var modelo = p.Replies[(0, 2)];
            p.Replies[(0, 2)] = req => (2, modelo(req).Value.payload.Append((byte)0).ToArray()); // a reply of even length
            var model = Cmd(p, "{'cmd':'get_model'}", "get_model");
            Assert.EndsWith("(DRALELIN)", (string)model["model"]);
            Assert.Equal("1234", (string)model["contas"][0]["conta"]);
            Assert.Equal(new[] { "armada", "desarmada" }, Status(Cmd(p, "{'cmd':'get_particoes'}", "get_status_particoes", 6000)));
            var arme = Cmd(p, "{'cmd':'arma_particao','id':2}", "update_partition", 6000);
            Assert.Equal((2, "armada"), ((int)arme["part"], (string)arme["status"]));
            p.ZonasAbertas[2] = true;
            var zonas = Cmd(p, "{'cmd':'get_zonas'}", "get_status_zonas", 6000);
            Assert.Equal(new[] { "aberta", "fechada", "aberta", "fechada" }, Status(zonas));
            Assert.DoesNotContain(zonas["result"], z => (bool)z["disparada"]);
        }

        [Fact]
        public void ContactIdModule_PgmThroughThePanel_RestAnsweredLocally()
        {
            using var p = Painel("230B0C0D0E0F101112131415", 3, 0);
            Assert.EndsWith("(Contact ID)", (string)Cmd(p, "{'cmd':'get_model'}", "get_model")["model"]);
            var set = Cmd(p, "{'cmd':'set_pgm','pgm':2,'ativar':true}", "update_pgm");
            Assert.Equal((2, true), ((int)set["pgm"], (bool)set["ativada"]));
            Assert.Equal(2, Cmd(p, "{'cmd':'get_pgm'}", "get_pgm")["result"].Count());
            Assert.Empty(Cmd(p, "{'cmd':'get_particoes'}", "get_status_particoes")["result"]);
        }
    }
}

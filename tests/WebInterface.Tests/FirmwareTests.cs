using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using CommonLib.Models;
using Lorrevio.Database;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

namespace WebInterfaceTests
{
    /// <summary>One web interface (and its data folder, settings and receiver) for every class that needs it.</summary>
    [CollectionDefinition("web")]
    public class WebCollection : ICollectionFixture<Host>
    {
    }

    [Collection("web")]
    public class FirmwareTests
    {
        private readonly Host host;

        public FirmwareTests(Host host)
        {
            this.host = host;
        }

        // Browser messages until done(list) holds (20 s at most).
        private static List<JObject> Read(ClientWebSocket ws, Func<List<JObject>, bool> done)
        {
            var got = new List<JObject>();
            var buf = new byte[16384];
            using var cts = new CancellationTokenSource(20000);
            while (!done(got))
            {
                var r = ws.ReceiveAsync(buf, cts.Token).Result;
                got.Add(JObject.Parse(Encoding.UTF8.GetString(buf, 0, r.Count)));
            }
            return got;
        }

        // Firmware bytes of the panel's fw_upload packets (8,4: number, size, banks, data, CRC) up to fw_commit (8,5).
        private static (byte[] Data, int Banks, bool Commit) Uploaded(PanelStandIn p)
        {
            var data = new List<byte>();
            int banks = -1;
            while (p.Received.TryTake(out var pk, 5000))
            {
                if (pk[0] == 8 && pk[1] == 5)
                    return (data.ToArray(), banks, true);
                if (pk[0] == 8 && pk[1] == 4)
                {
                    banks = banks < 0 ? pk[11] : banks;
                    data.AddRange(pk.Skip(12).Take(pk[9] | pk[10] << 8));
                }
            }
            return (data.ToArray(), banks, false);
        }

        [Fact]
        public void OnePanel_PacketsAckedWithProgressThenCommit()
        {
            using var panel = new PanelStandIn("0A0B0C0D0E0F1011121314F1");
            using var ws = Host.Socket(host.Http, "api/ws", host.Token);
            int id = host.Online(panel);
            var connId = (string)Host.Ask(ws, new { cmd = "get_conn_id" })["connId"];
            var file = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            (int, string) Upload(string conn)
            {
                var req = new HttpRequestMessage(HttpMethod.Post, "api/central/fw")
                {
                    Content = new MultipartFormDataContent { { new ByteArrayContent(file), "file", "fw.rad" }, { new StringContent(conn), "connId" }, { new StringContent(id.ToString()), "centralId" } },
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", host.Token);
                var res = host.Client.SendAsync(req).Result;
                return ((int)res.StatusCode, res.Content.ReadAsStringAsync().Result);
            }
            Assert.Equal(400, Upload("outra").Item1);
            Assert.Equal((200, "OK"), Upload(connId));

            var progress = Read(ws, l => l.Any(m => (int?)m["percent"] == 100)).Where(m => (string)m["cmd"] == "fw_progress").ToList();
            // 0% goes out only when the panel's first ack comes after the check (FirmwareThread.Run).
            Assert.Equal(100, (int)progress.Last()["percent"]);
            Assert.All(progress, m => Assert.Equal(id, (int)m["disp_id"]));
            var up = Uploaded(panel);
            Assert.Equal(file, up.Data);
            Assert.Equal((2, true), (up.Banks, up.Commit));
        }

        [Fact]
        public void Batch_OutdatedPanelsFromTheCatalogue_StatusCountsThem()
        {
            var dir = Path.Combine(host.Dir, "fw_centrais");
            Directory.CreateDirectory(dir);
            var rad = Enumerable.Range(0, 200).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(Path.Combine(dir, "CHR-128_v2r0p5.rad"), rad);
            File.WriteAllText(Path.Combine(dir, "fw_centrais.json"), "{'centrais':[{'modelo':'CHR-128','fwVersion':'2.0.5','arqRad':'CHR-128_v2r0p5.rad'}]}");
            CentralController.AddOrUpdate(new CentralObject { Uuid = "fw-atual", ProductID = 4, VersaoFW = "2.0.5" }, false);

            using var a = new PanelStandIn("0A0B0C0D0E0F1011121314F2", productId: 4);
            using var b = new PanelStandIn("0A0B0C0D0E0F1011121314F3", productId: 4);
            using var ws = Host.Socket(host.Http, "api/ws", host.Token);
            int ia = host.Online(a, "2.0.1"), ib = host.Online(b, "1.9.9");
            var connId = (string)Host.Ask(ws, new { cmd = "get_conn_id" })["connId"];
            var res = host.Call("POST", "api/central/fw/updateFwCentrais", new { connId, atuFwIdCen = new[] { ia, ib }, atuFwGPRS = false }, host.Token);
            Assert.Equal("OK", (string)res.Json);

            var msgs = Read(ws, l => l.Count(m => (int?)m["percent"] == 100 || (string)m["cmd"] == "fw_listIdIini") == 4);
            Assert.Equal(new[] { "[9999]", "[" + ia + "," + ib + "]" },
                msgs.Where(m => (string)m["cmd"] == "fw_listIdIini").Select(m => m["listIdCenAtuIni"].ToString(Newtonsoft.Json.Formatting.None)));
            Assert.Equal(new[] { ia, ib }, msgs.Where(m => (string)m["cmd"] == "fw_progress_burst" && (int)m["percent"] == 100).Select(m => (int)m["disp_id"]).OrderBy(x => x));
            foreach (var up in new[] { Uploaded(a), Uploaded(b) })
            {
                Assert.Equal(rad, up.Data);
                Assert.Equal((2, true), (up.Banks, up.Commit));
            }

            // api/status reads the catalogue at most every 30 s: the wait is cleared here.
            typeof(WebInterface.Controllers.Status.StatusController).GetField("timeStampCheckFWVersion", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0L);
            var fw = host.Call("GET", "api/status", null, host.Token).Json["fwCentrais"].Single(f => (string)f["modelo"] == "CHR-128");
            Assert.Equal(("CHR-128", 1, 2), ((string)fw["modelo"], (int)fw["atualizadas"], (int)fw["desatualizadas"]));

            // The outdated online panels, from a catalogue that lists the model twice: each panel once.
            File.WriteAllText(Path.Combine(dir, "fw_centrais.json"), "{'centrais':[{'modelo':'CHR-128','fwVersion':'2.0.5'},{'modelo':'CHR-128','fwVersion':'2.0.5'}]}");
            var outdated = WebInterface.Controllers.CentralData.GetFwList(new List<CentralConnection>());
            Assert.Equal(new[] { ia, ib }.OrderBy(i => i), outdated.Select(c => c.IdCentral).Where(i => i == ia || i == ib).OrderBy(i => i));
        }
    }
}

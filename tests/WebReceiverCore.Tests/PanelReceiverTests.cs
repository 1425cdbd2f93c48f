using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using CommonLib.Interfaces;
using CommonLib.Models;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using Newtonsoft.Json.Linq;
using StandIns;
using WebReceiverCore;
using Xunit;

namespace WebReceiverCore.Tests
{
    // Records what the receiver hands to the service (login, close, events, replies).
    public class Recorder : IProcessConnection
    {
        public BlockingCollection<(CentralObject central, Guid id)> Connected = new();
        public BlockingCollection<(CentralObject central, Guid id)> Closed = new();
        public override void SetConnection(IConnection connection) { }
        public override void GetEvento(Evento evt) { }
        public override void ConnectionCallback(CentralObject central, Guid connectionId) => Connected.Add((central, connectionId));
        public override void CloseCallback(CentralObject central, Guid connectionId) => Closed.Add((central, connectionId));
        public override void CommandCallback(dynamic json) { }
    }

    public class ReceiverFixture
    {
        public readonly WebReceiver Receiver;
        public readonly Recorder Recorder = new Recorder();
        public readonly string Url;

        public ReceiverFixture()
        {
            var dir = Path.Combine(Path.GetTempPath(), "wrcore-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"ListenAddress\":\"127.0.0.1\"}");
            Environment.SetEnvironmentVariable("LORREVIO_PATH", dir);
            new DatabaseAccess(dir, "WebReceiver.db").Init();
            CoreUtils.ModRunnerWebReceiver = 1;

            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Receiver = new WebReceiver(port, MD5.HashData(Encoding.UTF8.GetBytes("segredo1")));
            Url = "ws://127.0.0.1:" + port;
        }
    }

    public class PanelReceiverTests : IClassFixture<ReceiverFixture>
    {
        private readonly ReceiverFixture f;

        public PanelReceiverTests(ReceiverFixture f)
        {
            this.f = f;
        }

        // Other tests' panels report to the same recorder: take this panel's entry.
        private static (CentralObject central, Guid id) Take(BlockingCollection<(CentralObject central, Guid id)> c, string uuid)
        {
            while (c.TryTake(out var item, 2000))
                if (item.central.Uuid == uuid)
                    return item;
            throw new Xunit.Sdk.XunitException("no callback for " + uuid);
        }

        [Fact]
        public void Login_AcceptsTheCommPassword_RefusesOthers_DefaultOnlyWhenAllowed_CloseReported()
        {
            using (var ok = new PanelStandIn("0A0B0C0D0E0F101112131415", "segredo1", productId: 2, origin: 2))
            {
                Assert.True(ok.Connect(f.Url));
                var con = Take(f.Recorder.Connected, ok.Uuid);
                var central = Assert.IsType<Central>(con.central);
                Assert.Equal("0A0B0C0D0E0F101112131415", central.Uuid);
                Assert.Equal(2u, central.ProductID);
                Assert.Equal(CentralConn.GPRS, central.Origin);
                Assert.Same(central, Central.GetCentral(central.Uuid).Single());

                ok.Dispose();
                var fechou = Take(f.Recorder.Closed, ok.Uuid);
                Assert.Same(central, fechou.central);
                Assert.Equal(con.id, fechou.id);
                Assert.Empty(Central.GetCentral(central.Uuid));
            }

            using (var errada = new PanelStandIn("AAAAAAAAAAAAAAAAAAAAAAA1", "outra99"))
                Assert.False(errada.Connect(f.Url));
            using (var padrao = new PanelStandIn("AAAAAAAAAAAAAAAAAAAAAAA2", "123456"))
                Assert.False(padrao.Connect(f.Url));
            Assert.Empty(Central.GetCentral("AAAAAAAAAAAAAAAAAAAAAAA1"));

            f.Receiver.UpdateDefaultPassword(true);
            try
            {
                using (var padrao = new PanelStandIn("AAAAAAAAAAAAAAAAAAAAAAA3", "123456"))
                    Assert.True(padrao.Connect(f.Url));
            }
            finally
            {
                f.Receiver.UpdateDefaultPassword(false);
            }
        }

        [Fact]
        public void Events_BothLayoutsDecodedPublishedAndAcked_RepeatsOnlyReAcked()
        {
            var recebidos = new BlockingCollection<Evento>();
            PacketProcess.EventCallback = evt =>
            {
                // As the service does: store the counter, then ACK.
                Central.GetCentralByOrigin(evt.Uuid, evt.Origin).LastEventCounter = evt.EventCounter;
                recebidos.Add(evt);
                f.Receiver.SendEventAck(evt, evt.EventCounter);
            };
            using var panel = new PanelStandIn("0B0B0C0D0E0F101112131415", "segredo1");
            Assert.True(panel.Connect(f.Url));

            panel.SendEvent(0, "1234", 130, false, 33, 70, 10, 1700000000);
            Assert.True(panel.WaitAck(10, 3000));
            Assert.True(recebidos.TryTake(out var e0, 1000));
            Assert.Equal(("0B0B0C0D0E0F101112131415", "1234", "E130", 33u, 70u, 1700000000L, 10),
                         (e0.Uuid, e0.Conta, e0.Event, e0.Particao, e0.Zona, e0.Timestamp, e0.EventCounter));

            panel.SendEvent(2, "00AB", 401, true, 2, 900, 11);
            Assert.True(panel.WaitAck(11, 3000));
            Assert.True(recebidos.TryTake(out var e2, 1000));
            Assert.Equal(("00AB", "R401", 2u, 900u, -1L, 11), (e2.Conta, e2.Event, e2.Particao, e2.Zona, e2.Timestamp, e2.EventCounter));

            panel.SendEvent(2, "00AB", 401, true, 2, 900, 11);
            Assert.True(panel.WaitAck(11, 3000));
            Assert.False(recebidos.TryTake(out _, 300));
        }

        [Fact]
        public void Command_RoundTripThroughThePanel_ReplyCarriesDevice_ValuesReachThePanelEncoded()
        {
            var respostas = new BlockingCollection<JObject>();
            PacketProcess.CommandCallback = json => respostas.Add((JObject)json);
            JsonProcess.CommandCallback = json => respostas.Add((JObject)json);
            using var panel = new PanelStandIn("0C0B0C0D0E0F101112131415", "segredo1");
            Assert.True(panel.Connect(f.Url));

            f.Receiver.SendCommand(JObject.Parse("{'cmd':'get_model','device':'0C0B0C0D0E0F101112131415'}"));
            Assert.True(respostas.TryTake(out var modelo, 3000));
            Assert.Equal("get_model", (string)modelo["cmd"]);
            Assert.Equal("0C0B0C0D0E0F101112131415", (string)modelo["device"]);
            Assert.Equal("1.2.3", (string)modelo["fw_version"]);
            Assert.Equal("06:05:04:03:02:01", (string)modelo["mac_addr"]);
            Assert.Equal("1234", (string)modelo["contas"][0]["conta"]);

            // A boolean JSON value ("ativar") reaches the panel as 1 and its reply comes back decoded.
            f.Receiver.SendCommand(JObject.Parse("{'cmd':'set_pgm','pgm':1,'ativar':true,'password':'1234','device':'0C0B0C0D0E0F101112131415'}"));
            Assert.True(respostas.TryTake(out var pgm, 3000));
            Assert.Equal(("update_pgm", 1, true), ((string)pgm["cmd"], (int)pgm["pgm"], (bool)pgm["ativada"]));

            // A password given as a JSON value (not a string) reaches the panel as bytes, padded with FF.
            f.Receiver.SendCommand(JObject.Parse("{'cmd':'config_bell_get','bell':2,'password':'1234','device':'0C0B0C0D0E0F101112131415'}"));
            Assert.True(panel.Received.TryTake(out _, 1000)); // get_model request
            Assert.True(panel.Received.TryTake(out _, 1000)); // set_pgm request
            Assert.True(panel.Received.TryTake(out var bell, 2000));
            Assert.Equal(new byte[] { 0x8B, 0, 4, 1, 0x12, 0x34, 0xFF }, bell.Take(3).Concat(bell.Skip(7)));
            Assert.True(respostas.TryTake(out var bellResp, 2000) && (string)bellResp["cmd"] == "config_bell_get"); // the panel's reply

        }
    }
}

using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

namespace WebReceiverService.Tests
{
    // The service runs as a child process; the panel stand-in logs in on its panel socket and the monitoring
    // station stand-in records what reaches it. Each job is its own class so the three run side by side.

    public class PanelLoginTests
    {
        private static int Get(JObject o, string a, string b)
        {
            return (int)((JObject)o.GetValue(a, StringComparison.OrdinalIgnoreCase)).GetValue(b, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void PanelLogsIn_IsRegisteredAndOnline_WrongPasswordRefused_CloseGoesOffline()
        {
            using (var h = new ServiceHost())
            using (var ws = h.OpenApiSocket())
            using (var panel = new PanelStandIn("00112233445566778899AABB", productId: 2))
            {
                var url = "ws://127.0.0.1:" + h.Devices;
                Assert.True(panel.Connect(url));
                // get_model answered -> stored -> central_online pushed with the panel's id
                var online = ws.Wait("central_online");
                long id = h.Scalar("SELECT idCentral FROM Central WHERE uidCentral = @p0 AND idProduto = 2", panel.Uuid);
                Assert.True(id > 0);
                Assert.Equal(id, (long)online["disp_id"]);
                Assert.Equal(1, h.Scalar("SELECT COUNT(*) FROM Central WHERE macAddr = '06:05:04:03:02:01' AND versaoFirm = '1.2.3'"));
                // the first session already has the firmware of get_model: get_zonas carries the fields that need it
                ws.Send(new JObject { ["cmd"] = "get_zonas", ["disp_id"] = id, ["password"] = "1234" });
                Assert.NotNull(ws.Wait("get_status_zonas")["zoneSupervision"]);
                var st = h.Status();
                Assert.Equal(1, Get(st, "central", "online"));
                Assert.Equal(1, Get(st, "central", "cadastradas"));

                using (var wrong = new PanelStandIn("FFEEDDCCBBAA998877665544", "654321"))
                    Assert.False(wrong.Connect(url));
                Assert.Equal(0, h.Scalar("SELECT COUNT(*) FROM Central WHERE uidCentral = 'FFEEDDCCBBAA998877665544'"));

                panel.Dispose();
                var end = DateTime.UtcNow.AddSeconds(10);
                while (Get(h.Status(), "central", "online") != 0 && DateTime.UtcNow < end)
                    Thread.Sleep(200);
                Assert.Equal(0, Get(h.Status(), "central", "online"));
                // a command to the closed panel is answered offline
                ws.Send(new JObject { ["cmd"] = "get_model", ["disp_id"] = id });
                ws.Wait("disp_offline", m => (long)m["disp_id"] == id);
            }
        }
    }

    public class EventToStationTests
    {
        private const string Uuid = "0A0B0C0D0E0F101112131415";

        private static long Confirmacao(ServiceHost h, int counter)
        {
            return h.Scalar("SELECT confirmacao FROM EventosCentral WHERE counter = @p0", counter);
        }

        private static void WaitDelivered(ServiceHost h, int counter)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (Confirmacao(h, counter) != 1 && DateTime.UtcNow < end)
                Thread.Sleep(200);
            h.Check(Confirmacao(h, counter) == 1, "event " + counter + " delivered");
        }

        [Fact]
        public void EventReachesStation_AckMarksDelivered_UnackedResentAndSurvivesRestart_KeepAliveWhenIdle()
        {
            // Server mode ("sigma"): the station connects to the service; frames carry the "500000" prefix.
            using (var h = new ServiceHost("sigma"))
            using (var panel = new PanelStandIn(Uuid))
            {
                Assert.True(panel.Connect("ws://127.0.0.1:" + h.Devices));
                int n = h.Frame("500000 180000R89901000");
                panel.SendEvent(0, "1234", 130, false, 1, 5, 501);
                h.Frame("500000 181234E13001005", n + 1);
                Assert.True(panel.WaitAck(501, 10000));
                WaitDelivered(h, 501);
            }

            // Client mode ("moni"): the service connects to the station.
            using (var h = new ServiceHost())
            using (var panel = new PanelStandIn(Uuid))
            {
                var ws = h.OpenApiSocket();
                Assert.True(panel.Connect("ws://127.0.0.1:" + h.Devices));
                int n = h.Frame("5000 180000R89901000");

                panel.SendEvent(0, "1234", 130, false, 1, 5, 1001);
                n = h.Frame("5000 181234E13001005", n + 1);
                long idEvento = h.Scalar("SELECT idEvento FROM EventosCentral WHERE counter = 1001");
                ws.Wait("ackEvent", m => (long)m["idEvento"] == idEvento);
                Assert.Equal(1, Confirmacao(h, 1001));
                Assert.True(panel.WaitAck(1001, 10000));
                // a repeat is ACKed to the panel again, not stored again
                panel.SendEvent(0, "1234", 130, false, 1, 5, 1001);
                Assert.True(panel.WaitAck(1001, 10000));
                Assert.Equal(1, h.Scalar("SELECT COUNT(*) FROM EventosCentral WHERE counter = 1001"));

                // no ACK from the station: the panel is ACKed (stored), the frame is sent again
                h.Station.Ack = false;
                panel.SendEvent(2, "1234", 131, false, 1, 6, 1002);
                Assert.True(panel.WaitAck(1002, 10000));
                n = h.Frame("5000 181234E13101006", n + 1);
                n = h.Frame("5000 181234E13101006", n + 1, 10000);
                Assert.Equal(0, Confirmacao(h, 1002));

                // the undelivered event goes out again after a restart, to a station that accepts the connect
                // only after more than 10 s (its accept queue is full until then), past the 1 s wait and a
                // 10 s retry tick: that one link is kept (until the keep-alive below)
                ws.Dispose();
                h.Stop();
                h.Station.Dispose();
                var full = new TcpListener(IPAddress.Loopback, h.Monitoring);
                full.Start(0);
                using (new TcpClient("127.0.0.1", h.Monitoring))
                {
                    h.Start();
                    Thread.Sleep(11000);
                    full.Stop();
                }
                h.Station = new StationStandIn("moni", h.Monitoring) { Log = h.Note }.Start();
                n = h.Frame("5000 181234E13101006", 0, 30000);
                WaitDelivered(h, 1002);

                // idle: keep-alive "1011sssssssssss@T" as sent (s -> space, T -> 0x14), ACKed like an event
                h.Frame("1011           @", n + 1, 70000);
                Assert.Equal(1, h.Station.Links);

                // the link to the station drops: status_comm offline pushed to the browsers
                ws = h.OpenApiSocket();
                h.Station.Dispose();
                ws.Wait("status_comm", m => !(bool)m["status"]);
                ws.Dispose();
            }

            // Client mode with the backup server enabled and the main station absent: the backup gets the link.
            using (var h = new ServiceHost(backup: true))
            using (var panel = new PanelStandIn(Uuid))
            {
                Assert.True(panel.Connect("ws://127.0.0.1:" + h.Devices));
                h.Frame("5000 180000R89901000", 0, 40000);
            }
        }
    }

    public class DisconnectionEventTests
    {
        [Fact]
        public void PanelOfflineLongerThanTheDelay_YieldsE899_ThenR899OnReturn()
        {
            using (var h = new ServiceHost(disconnectionEventDelay: 1))
            {
                var url = "ws://127.0.0.1:" + h.Devices;
                int n;
                using (var panel = new PanelStandIn("A1A2A3A4A5A6A7A8A9AAABAC"))
                {
                    Assert.True(panel.Connect(url));
                    n = h.Frame("5000 180000R89901000");
                    // the account of partition 1 is learned from an event
                    panel.SendEvent(0, "4321", 130, false, 1, 2, 7);
                    n = h.Frame("5000 184321E13001002", n + 1);
                }

                // not before DisconnectionEventDelay (1 minute) has passed, then within one 30 s tick
                Assert.Equal(-1, h.Station.WaitFrame(f => f.Contains("E899"), n + 1, 50000));
                n = h.Frame("5000 184321E89901000", n + 1, 45000);

                using (var panel = new PanelStandIn("A1A2A3A4A5A6A7A8A9AAABAC"))
                {
                    Assert.True(panel.Connect(url));
                    h.Frame("5000 184321R89901000", n + 1);
                }
            }
        }
    }
}

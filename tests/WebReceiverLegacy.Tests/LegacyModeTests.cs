using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using StandIns;
using TestSupport;
using Xunit;

namespace WebReceiverLegacy.Tests
{
    /// <summary>
    /// The built service started in mode 2 (`WebReceiverService legacy`) as a child process in its own data folder, the
    /// mode-2 station stand-in on its MainServerPort and one panel stand-in logged in on its panel port.
    /// </summary>
    public sealed class LegacyService : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("wrl-").FullName;
        public readonly StationLegacyStandIn Station;
        public readonly PanelStandIn Panel = new PanelStandIn("0A0B0C0D0E0F101112131415", productId: 2); // 32 zones: the status packet has 32 zone bytes
        public readonly DateTime LinkedAt;
        private readonly StringBuilder output = new StringBuilder();
        private readonly Process process;

        public LegacyService()
        {
            Station = new StationLegacyStandIn(0) { Log = Note }.Start();
            int http = ChildProcess.FreePort(), devices = ChildProcess.FreePort();
            File.WriteAllText(Path.Combine(Dir, "settings.json"), new JObject
            {
                ["HttpPort"] = http, ["HttpsPort"] = 0, ["DevicesWebsocketPort"] = devices,
                ["MainServer"] = "127.0.0.1", ["MainServerPort"] = Station.Port, ["ListenAddress"] = "127.0.0.1",
            }.ToString());

            process = ChildProcess.StartService("legacy", Dir, Note);

            var end = DateTime.UtcNow.AddSeconds(60);
            while (!ChildProcess.Listening(devices))
            {
                Check(!process.HasExited && DateTime.UtcNow < end, "service start");
                Thread.Sleep(200);
            }
            Check(Panel.Connect("ws://127.0.0.1:" + devices), "panel login");
            Check(Station.WaitFrame("handshake", 0, 15000) != null, "handshake");
            LinkedAt = DateTime.UtcNow;
            // the station's 0x2B read on its own, before a test's station command can share its read
            while (!Output().Contains("has authenticated on Moni"))
            {
                Check(DateTime.UtcNow < LinkedAt.AddSeconds(15), "0x2B taken");
                Thread.Sleep(100);
            }
        }

        public void Note(string line)
        {
            lock (output)
                output.AppendLine(line);
        }

        private string Output()
        {
            lock (output)
                return output.ToString();
        }

        /// <summary>Fails with the service's and the stand-ins' output when cond is false.</summary>
        public void Check(bool cond, string what)
        {
            if (!cond)
                lock (output)
                    throw new Xunit.Sdk.XunitException(what + " failed; output:\n" + output);
        }

        /// <summary>Waits for a station frame of that kind arriving after the frames seen so far.</summary>
        public StationLegacyStandIn.Frame Next(string kind, int from, int timeoutMs = 15000)
        {
            var f = Station.WaitFrame(kind, from, timeoutMs);
            Check(f != null, "station frame " + kind);
            return f;
        }

        /// <summary>Packets the panel received (cmd, sub) until one matching (cmd, sub) arrives.</summary>
        public byte[] PanelGot(int cmd, int sub, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (Panel.Received.TryTake(out var p, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
                if (p[0] == cmd && p[1] == sub)
                    return p;
            Check(false, "panel packet " + cmd + "," + sub);
            return null;
        }

        public void Dispose()
        {
            Panel.Dispose();
            if (!process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit(10000);
            }
            Station.Dispose();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    public class LegacyModeTests : IClassFixture<LegacyService>
    {
        private readonly LegacyService svc;

        public LegacyModeTests(LegacyService svc)
        {
            this.svc = svc;
        }

        [Fact]
        public void Link_HandshakeAnsweredThenKeepAlive()
        {
            var hs = svc.Station.Frames.First(f => f.Kind == "handshake").Data;
            // 0x21, 15 x FF, the panel id in 6 decimal digits, the accounts 1234 and 0000, 10 A2 06 08
            Assert.Equal(new byte[] { 0x21, 0xFF }, hs.Take(2));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 1, 0x12, 0x34, 0, 0, 0x10, 0xA2, 0x06, 0x08 }, hs.Skip(16));
            svc.Next("keepalive", 0, (int)(svc.LinkedAt.AddSeconds(70) - DateTime.UtcNow).TotalMilliseconds);
            Thread.Sleep(3000);
            // 0x2B accepted: no handshake resent (2.5 s ack timeout), and the link stays
            svc.Check(svc.Station.Frames.Count(f => f.Kind == "handshake") == 1, "one handshake");
        }

        [Fact]
        public void Event_ForwardedAndPanelAckedOnlyAfterStationAnswer()
        {
            int from = svc.Station.Frames.Count;
            svc.Station.Ack = false;
            try
            {
                svc.Panel.SendEvent(0, "1234", 130, false, 1, 5, 27);
                var ev = svc.Next("event", from);
                // '$' account, code (E -> 1), partition, zone, '0' + counter % 16, NUL
                Assert.Equal("$1234113001005;\0", Encoding.ASCII.GetString(ev.Data));
                svc.Check(!svc.Panel.WaitAck(27, 1500), "no panel ACK before the station's answer");
                svc.Station.SendAck();
                svc.Check(svc.Panel.WaitAck(27, 5000), "panel ACK after the station's answer");
            }
            finally
            {
                svc.Station.Ack = true;
            }
            // A repeat at or below the counter the station confirmed: the panel is ACKed again, the station gets nothing.
            from = svc.Station.Frames.Count;
            svc.Panel.SendEvent(0, "1234", 130, false, 1, 5, 27);
            svc.Check(svc.Panel.WaitAck(27, 5000), "repeat re-ACKed");
            Assert.Null(svc.Station.WaitFrame("event", from, 500));
        }

        [Fact]
        public void StationCommands_ArmAndStatusRequestAnsweredByThePanel()
        {
            svc.Station.Arm(1);
            Assert.Equal(0, svc.PanelGot(2, 2)[7]); // arm, partition 1 (0-based)

            // the panel reports partition 1 armed, without its account: the stored one (1234) is sent, under the checksum
            svc.Panel.Replies[(2, 1)] = req => (1, new byte[] { 0, req[0], 1, (byte)(req[0] == 0 ? 7 : 0), 0, 0, 0, 0, 0, 30, 0, 60, 0, 45, 0 });
            int from = svc.Station.Frames.Count;
            svc.Station.Status();
            var st = svc.Next("status", from).Data;
            Assert.Equal(new byte[] { 0x36, 0xA2, 0x02 }, st.Take(3));
            Assert.Equal(2, st[27]); // partition 1 armed
            Assert.Equal(new byte[] { 0x12, 0x34 }, st.Skip(19).Take(2));
            Assert.Equal(st.Take(63).Aggregate((byte)0, (a, b) => (byte)(a ^ b)), st[63]);
        }

        [Fact]
        public void StationBypass_EachFlaggedZoneInTurnThenStatus()
        {
            int from = svc.Station.Frames.Count;
            svc.Station.Bypass(0x6); // zones 2 and 3
            // each panel "bypass" reply sends the next zone; the last one starts the status answer
            Assert.Equal(1, svc.PanelGot(1, 4)[7]);
            Assert.Equal(2, svc.PanelGot(1, 4)[7]);
            svc.Next("status", from);
        }
    }
}

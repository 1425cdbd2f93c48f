using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonLib.Models;
using CommonLib.Settings;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lorrevio.Tests
{
    [Collection("db")]
    public class FirmwareCatalogueTests
    {
        private readonly DataFolderFixture fx;

        public FirmwareCatalogueTests(DataFolderFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void Catalogue_ReadsProductPagesDownloadsFirmwareAndCountsPanels()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var site = $"http://127.0.0.1:{port}";

            var zip = new MemoryStream();
            using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(a.CreateEntry("CWR-32_v1r4p40.rad").Open()))
                w.Write("RADFW");

            using var http = new HttpListener();
            http.Prefixes.Add(site + "/");
            http.Start();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            _ = Task.Run(() =>
            {
                while (!cts.IsCancellationRequested)
                {
                    var ctx = http.GetContext();
                    var body = ctx.Request.Url.AbsolutePath switch
                    {
                        "/produtos/cwr-32" => Encoding.UTF8.GetBytes($"<a href=\"{site}/fw/CWR-32_v1r4p40.zip\">baixar</a>"),
                        "/fw/CWR-32_v1r4p40.zip" => zip.ToArray(),
                        _ => null
                    };
                    ctx.Response.StatusCode = body == null ? 404 : 200;
                    if (body != null)
                        ctx.Response.OutputStream.Write(body);
                    ctx.Response.Close();
                }
            });

            Settings.GetInstance().LinkCentraisSite = new[] { site + "/produtos/cwr-32", site + "/produtos/chr-128" };
            Settings.GetInstance().FwCentraisSite = site;
            CentralController.AddOrUpdate(new CentralObject { Uuid = "fw-old", ProductID = 2, VersaoFW = "1.4.33" }, false);
            CentralController.AddOrUpdate(new CentralObject { Uuid = "fw-new", ProductID = 2, VersaoFW = "1.4.40" }, false);

            CentralController.GetStatusVersionFWCentrais();
            var json = JObject.Parse(Utils.ReadFwCentraisJsonStr());
            var cwr32 = json["centrais"].Single(c => (string)c["modelo"] == "CWR-32");
            Assert.Equal("1.4.40", (string)cwr32["fwVersion"]);
            Assert.Equal("null", (string)json["centrais"].Single(c => (string)c["modelo"] == "CHR-128")["fwVersion"]);

            for (var i = 0; i < 50 && Utils.ReturnFwRadInByteArray("CWR-32_v1r4p40.rad") == null; i++)
                Thread.Sleep(100);
            Assert.Equal("RADFW", Encoding.UTF8.GetString(Utils.ReturnFwRadInByteArray((string)cwr32["arqRad"])));

            CentralController.GetStatusVersionFWCentrais();
            var status = SoftwareStatus.GetInstance().fwCentrais.Single(f => f.modelo == "CWR-32");
            Assert.Equal(1, status.desatualizadas);
            Assert.Equal(1, status.atualizadas);
            cts.Cancel();
        }
    }
}

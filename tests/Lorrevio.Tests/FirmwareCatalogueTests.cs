using System.IO;
using System.Linq;
using System.Threading;
using CommonLib.Models;
using CommonLib.Settings;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using Newtonsoft.Json.Linq;
using StandIns;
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
            using var cloud = new CloudStandIn(0, "admin@example.com", "nuvem123").Start();
            // CHR-128's page and CWR-128's zip fail.
            cloud.Missing.AddRange(new[] { "/produtos/chr-128", "/fw/CWR-128_" });
            Settings.GetInstance().CloudUrl = cloud.Url;
            var pasta = Path.Combine(fx.Dir, "fw_centrais");
            void Unzipped(string rad)
            {
                for (var i = 0; i < 150 && (!File.Exists(Path.Combine(pasta, rad)) || Directory.GetFiles(pasta, "*.zip").Length > 0); i++)
                    Thread.Sleep(100);
                Assert.Equal(1024, Utils.ReturnFwRadInByteArray(rad).Length);
            }
            try
            {
                CentralController.AddOrUpdate(new CentralObject { Uuid = "fw-old", ProductID = 2, VersaoFW = "1.0.30" }, false);
                CentralController.AddOrUpdate(new CentralObject { Uuid = "fw-new", ProductID = 2, VersaoFW = "1.0.33" }, false);

                CentralController.GetStatusVersionFWCentrais();
                var json = JObject.Parse(Utils.ReadFwCentraisJsonStr());
                Assert.Equal(new[] { "CWR-32", "CWR-128i", "CWR-128", "CHR-128" }, json["centrais"].Select(c => (string)c["modelo"]));
                var cwr32 = json["centrais"][0];
                Assert.Equal(("1.0.33", "CWR-32_v1r0p33.rad"), ((string)cwr32["fwVersion"], (string)cwr32["arqRad"]));
                Assert.Equal("null", (string)json["centrais"][3]["fwVersion"]);
                Unzipped("CWR-32_v1r0p33.rad");
                Assert.False(File.Exists(Path.Combine(pasta, "CWR-128_v1r0p33.rad")));

                CentralController.GetStatusVersionFWCentrais();
                var status = SoftwareStatus.GetInstance().fwCentrais.Single(f => f.modelo == "CWR-32");
                Assert.Equal((1, 1), (status.desatualizadas, status.atualizadas));

                // A second run once the json is gone reads the pages and unzips again.
                File.Delete(Path.Combine(pasta, "fw_centrais.json"));
                CentralController.GetStatusVersionFWCentrais();
                Assert.Equal("1.0.33", (string)JObject.Parse(Utils.ReadFwCentraisJsonStr())["centrais"][0]["fwVersion"]);
                Unzipped("CWR-32_v1r0p33.rad");

                // A saved json without some models: the failed one downloads nothing, the rest are written.
                File.WriteAllText(Path.Combine(pasta, "fw_centrais.json"), "{'centrais':[" + cwr32.ToString() + "]}");
                CentralController.GetVersionFWCentrais();
                Assert.Equal(4, JObject.Parse(Utils.ReadFwCentraisJsonStr())["centrais"].Count());
                Unzipped("CWR-128i_v1r0p33.rad");
            }
            finally
            {
                Settings.GetInstance().CloudUrl = null;
            }
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CommonLib.Crypto;
using CommonLib.Models;
using CommonLib.Settings;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lorrevio.Tests
{
    /// <summary>
    /// One temp data folder and database for the whole collection: DatabaseAccess and Settings are
    /// static singletons.
    /// </summary>
    public class DataFolderFixture : IDisposable
    {
        public string Dir { get; } = Directory.CreateTempSubdirectory("lorrevio-db-").FullName;

        public DataFolderFixture()
        {
            Environment.SetEnvironmentVariable("LORREVIO_PATH", Dir);
            new DatabaseAccess(Dir, "WebReceiver.db").Init();
        }

        public void Dispose()
        {
            DatabaseAccess.GetInstance().Disconnect();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("db")]
    public class DbCollection : ICollectionFixture<DataFolderFixture> { }

    [Collection("db")]
    public class DatabaseTests
    {
        private readonly DataFolderFixture fx;

        public DatabaseTests(DataFolderFixture fx)
        {
            this.fx = fx;
        }

        private static int Register(string uuid, uint productId = 0)
        {
            Assert.True(CentralController.AddOrUpdate(new CentralObject { Uuid = uuid, ProductID = productId, VersaoFW = "1.0.33", IdModIpCentral = -1 }, false));
            return CentralController.GetIdCentral(uuid);
        }

        private static Evento Save(string uuid, int counter, int confirmado = 0, string conta = "1234")
        {
            var evt = new Evento { Uuid = uuid, Conta = conta, Event = "E130", Particao = 1, Zona = 3, Timestamp = -1, EventCounter = counter };
            Assert.True(EventController.SaveEventToDB(ref evt, confirmado));
            return evt;
        }

        [Fact]
        public void PanelRegistry_AddsOnceUpdatesAndLooksUp()
        {
            var before = CentralController.GetCount();
            var id = Register("reg-uuid-1");
            Assert.True(id > 0);
            Assert.True(CentralController.AddOrUpdate(new CentralObject { Uuid = "reg-uuid-1", ProductID = 7, VersaoFW = "1.1.0", MacAddr = "00:11:22:33:44:55" }, false));
            Assert.Equal(before + 1, CentralController.GetCount());

            var byId = CentralController.GetCentral(id);
            var byUuid = CentralController.GetCentral("reg-uuid-1");
            Assert.Equal(id, byUuid.IdCentral);
            Assert.Equal("reg-uuid-1", byId.Central.Uuid);
            Assert.Equal(7u, byId.Central.ProductID);
            Assert.Equal("1.1.0", byUuid.Central.VersaoFW);
            Assert.Equal("00:11:22:33:44:55", byUuid.Central.MacAddr);

            Assert.Equal(-1, CentralController.GetIdCentral("no-such-uuid"));
            Assert.Null(CentralController.GetCentral("no-such-uuid"));
            Assert.Null(CentralController.GetCentral(99999));
        }

        [Fact]
        public void EventStore_SavesDeliversReloadsAndFindsCounters()
        {
            var evtUnknown = new Evento { Uuid = "evt-unknown", Conta = "1234", Event = "E130", Timestamp = -1 };
            Assert.False(EventController.SaveEventToDB(ref evtUnknown, 0));

            var id = Register("evt-uuid-1");
            var first = Save("evt-uuid-1", 1);
            var second = Save("evt-uuid-1", 2);
            Assert.True(second.IdEvento > first.IdEvento);
            Assert.True(EventController.MarkAsDelivered(first.IdEvento));

            var queue = new BlockingCollection<Evento>();
            EventController.LoadEventsFromDB(queue);
            var mine = queue.Where(e => e.Uuid == "evt-uuid-1").ToList();
            Assert.Single(mine);
            Assert.Equal(second.IdEvento, mine[0].IdEvento);
            Assert.Equal("E130", mine[0].Event);
            Assert.Equal(3u, mine[0].Zona);

            Assert.True(EventController.VerifyEventCounterCentral(id, 2));
            Assert.False(EventController.VerifyEventCounterCentral(id, 3));

            var listed = EventController.GetEvents(200).Where(e => e.IdCentral == id).ToList();
            Assert.Equal(new[] { true, false }, listed.OrderBy(e => e.IdEvento).Select(e => e.IsDelivered));
        }

        [Fact]
        public void DeleteEventsBefore_WritesBackupAndDeletes()
        {
            var id = Register("del-uuid-1");
            var evt = Save("del-uuid-1", 5);

            // events saved while purges that find nothing old run are kept
            var saver = new System.Threading.Thread(() => { for (var i = 10; i < 110; i++) Save("del-uuid-1", i); });
            saver.Start();
            while (saver.IsAlive)
                Assert.Equal(0, EventController.DeleteEventsBefore(DateTime.Now.AddDays(-30)));
            Assert.Equal(101, EventController.GetEventsFromCentral(id).Count);
            var cut = DateTime.Now.AddDays(2);
            Assert.True(EventController.DeleteEventsBefore(cut) >= 1);
            Assert.Empty(EventController.GetEventsFromCentral(id));

            var backup = Path.Combine(fx.Dir, "backup", $"eventos {cut:yyy-MM-dd}.log");
            Assert.True(File.Exists(backup));
            Assert.Contains("E130", File.ReadAllText(backup));
        }

        [Fact]
        public void Accounts_UpdateAndRead()
        {
            var id = Register("acc-uuid-1");
            Assert.True(ContaController.UpdateConta(id, 1, "1234"));
            Assert.True(ContaController.UpdateConta(id, 1, "ABCD"));
            Assert.True(ContaController.UpdateConta(id, 2, "0042"));
            Assert.False(ContaController.UpdateConta(id, 3, "12345"));
            Assert.False(ContaController.UpdateConta(-1, 3, "1234"));

            var contas = ContaController.GetContas(id);
            Assert.Equal(2, contas.Count);
            Assert.Equal("ABCD", contas[1]);
            Assert.Equal(contas, ContaController.GetContas("acc-uuid-1"));
            Assert.Null(ContaController.GetContas("no-such-uuid"));
            Assert.Equal("0042", CentralController.GetContaPartCentral(id, 2));
            Assert.Equal("0000", CentralController.GetContaPartCentral(id, 5));

            // accounts seen in events: the latest event of each panel and partition gives its account
            Save("acc-uuid-1", 1, 1, "1111");
            Save("acc-uuid-1", 2, 1, "2222");
            var seen = new System.Collections.Generic.List<ContaCentral>();
            Assert.True(CentralController.GetContas(seen));
            Assert.Equal("2222", seen.Single(c => c.IdCentral == id && c.Particao == 1).Conta);
        }

        [Fact]
        public void Users_SeededAdminAndUpdate()
        {
            var admin = UserController.GetUser("admin");
            Assert.Equal("Administrador", admin.Privileges);
            Assert.Equal("JFISnyJKkE/qve2cdsz3klI1FGoPHy8iJm6621UJ5LOqJSWB", admin.Password);
            Assert.Null(UserController.GetUser("nobody"));

            var old = admin.Password;
            admin.Password = "novo-hash";
            Assert.True(UserController.UpdateUser(admin));
            Assert.Equal("novo-hash", UserController.GetUser("admin").Password);
            admin.Password = old;
            UserController.UpdateUser(admin);
        }

        [Fact]
        public void Settings_CommitPersistsRollBackRestores()
        {
            var s = Settings.GetInstance();
            s.HttpPort = 8123;
            s.SetPassword("654321");
            Assert.True(s.SetCommPassword("segredo99"));
            Assert.True(s.Commit());

            var file = JObject.Parse(File.ReadAllText(Path.Combine(fx.Dir, "settings.json")));
            Assert.Equal(8123, (int)file["HttpPort"]);
            Assert.Equal("segredo99", Hash.DecryptPwCom((string)file["CryptPassword"]));
            Assert.Equal(MD5.HashData(Encoding.UTF8.GetBytes("segredo99")), s.HashPassword);

            s.HttpPort = 9999;
            s.SetPassword("1111");
            s.ApiKey = "x";
            s.RollBack();
            Assert.Equal(8123, s.HttpPort);
            Assert.Equal("654321", s.GetPassword());
            Assert.Null(s.ApiKey);
        }
    }
}

using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using TestSupport;
using Xunit;

namespace Lorrevio.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void Service_CreatesDatabaseWritesLogAndKeepsRunning()
        {
            var data = Directory.CreateTempSubdirectory("lorrevio-svc-").FullName;
            File.WriteAllText(Path.Combine(data, "settings.json"),
                $"{{\"HttpPort\":{ChildProcess.FreePort()},\"HttpsPort\":0,\"DevicesWebsocketPort\":{ChildProcess.FreePort()},\"MainServerPort\":{ChildProcess.FreePort()},\"ListenAddress\":\"127.0.0.1\"}}");

            using var proc = ChildProcess.StartService("", data, _ => { });
            try
            {
                var db = Path.Combine(data, "WebReceiver.db");
                string[] tables = null;
                long admins = 0;
                for (var i = 0; i < 100 && admins == 0; i++)
                {
                    Thread.Sleep(200);
                    Assert.False(proc.HasExited, "service exited early");
                    if (!File.Exists(db))
                        continue;
                    try
                    {
                        using var conn = new SQLiteConnection($"Data Source={db}; Version=3; Read Only=True");
                        conn.Open();
                        using var cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table'", conn);
                        using (var r = cmd.ExecuteReader())
                            tables = Enumerable.Range(0, 10).TakeWhile(_ => r.Read()).Select(_ => r.GetString(0)).ToArray();
                        cmd.CommandText = "SELECT COUNT(*) FROM UsuariosMonitoramento WHERE login = 'admin'";
                        admins = (long)cmd.ExecuteScalar();
                    }
                    catch (SQLiteException) { }
                }
                Assert.Equal(1, admins);
                Assert.Subset(tables.ToHashSet(), new[] { "Central", "EventosCentral", "ContaCentral", "UsuariosMonitoramento" }.ToHashSet());
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "logs"), "*.log"));

                Thread.Sleep(1000);
                Assert.False(proc.HasExited, "service did not keep running");
            }
            finally
            {
                if (!proc.HasExited)
                    proc.Kill(true);
                proc.WaitForExit(5000);
                try { Directory.Delete(data, true); } catch (IOException) { }
            }
        }
    }
}

using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Lorrevio.Tests
{
    public class ServiceStartTests
    {
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// The built WebReceiverService.dll: same configuration as this test assembly.
        /// </summary>
        private static string ServiceDll()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            var config = dir.Parent.Name;
            while (!File.Exists(Path.Combine(dir.FullName, "WebReceiver.sln")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "006_WebReceiverService", "bin", config, "net10.0", "WebReceiverService.dll");
        }

        [Fact]
        public void Service_CreatesDatabaseWritesLogAndKeepsRunning()
        {
            var data = Directory.CreateTempSubdirectory("lorrevio-svc-").FullName;
            File.WriteAllText(Path.Combine(data, "settings.json"),
                $"{{\"HttpPort\":{FreePort()},\"HttpsPort\":0,\"DevicesWebsocketPort\":{FreePort()},\"MainServerPort\":{FreePort()}}}");

            var psi = new ProcessStartInfo("dotnet", $"\"{ServiceDll()}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.Environment["LORREVIO_PATH"] = data;
            using var proc = Process.Start(psi);
            proc.OutputDataReceived += (s, e) => { };
            proc.ErrorDataReceived += (s, e) => { };
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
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

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using TestSupport;
using Xunit;
using Xunit.Sdk;

namespace Launcher.Tests
{
    /// <summary>
    /// Launcher.exe under mono (as the README starts it) against the built service, in its own data folder
    /// (LORREVIO_PATH) with free loopback ports.
    /// </summary>
    public class LauncherTests
    {
        private readonly StringBuilder output = new StringBuilder();
        private Process launcher;

        [Fact]
        public void RestartsTheServiceWhenASettingsChangeAsksForIt()
        {
            string dir = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
            int http = ChildProcess.FreePort();
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"HttpPort\":" + http + ",\"HttpsPort\":0,\"DevicesWebsocketPort\":"
                + ChildProcess.FreePort() + ",\"MainServerPort\":" + ChildProcess.FreePort() + ",\"ListenAddress\":\"127.0.0.1\"}");
            launcher = ChildProcess.Start("mono", "Launcher.exe", Path.GetDirectoryName(ChildProcess.Built("Launcher", "net48", "Launcher.exe")), dir, Note);
            try
            {
                int first = Service(0);
                Check(() => ChildProcess.Listening(http), "web interface");
                using (var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + http + "/"), Timeout = TimeSpan.FromSeconds(20) })
                {
                    var login = Post(client, "api/login", "{\"user\":\"admin\",\"password\":\"1234\"}");
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("accessToken").GetString());
                    var reply = Post(client, "api/settings/webreceiv/update",
                        "{\"inicializaWebxWin\":true,\"descartaEvt412Paradox\":false,\"descartaEvt354Paradox\":false}");
                    Assert.True(reply.GetProperty("reset").GetBoolean());
                }

                // The service exits with a non-zero code to take the new settings: the launcher starts it again
                Service(first);
                Check(() => ChildProcess.Listening(http), "web interface after the restart");
                Assert.True(JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "settings.json"))).RootElement.GetProperty("InicializaWbxWin").GetBoolean());
            }
            finally
            {
                launcher.Kill(true);
                launcher.WaitForExit(10000);
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        /// <summary>Waits for the launcher's child running WebReceiverService.exe, other than pid old.</summary>
        private int Service(int old)
        {
            int found = 0;
            Check(() =>
            {
                foreach (var d in Directory.GetDirectories("/proc"))
                {
                    int pid;
                    if (!int.TryParse(Path.GetFileName(d), out pid) || pid == old)
                        continue;
                    try
                    {
                        string stat = File.ReadAllText(d + "/stat");
                        string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                        if (fields[1] == launcher.Id.ToString() && File.ReadAllText(d + "/cmdline").Contains("WebReceiverService.exe"))
                        {
                            found = pid;
                            return true;
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
                return false;
            }, old == 0 ? "service start" : "service restart");
            return found;
        }

        private static JsonElement Post(HttpClient client, string url, string body)
        {
            var r = client.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")).Result;
            return JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement;
        }

        private void Check(Func<bool> cond, string what)
        {
            var end = DateTime.UtcNow.AddSeconds(60);
            while (!cond())
            {
                if (DateTime.UtcNow > end || launcher.HasExited)
                    lock (output)
                        throw new XunitException(what + " not seen; launcher output:\n" + output);
                Thread.Sleep(200);
            }
        }

        private void Note(string line)
        {
            lock (output)
                output.AppendLine(line);
        }
    }
}

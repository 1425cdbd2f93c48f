using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using TestSupport;
using Xunit;

namespace WebInterfaceTests
{
    public class ProgramMainTests
    {
        // Runs inside a fresh network namespace (loopback only): brings lo up (SIOCSIFFLAGS, no iproute2 needed),
        // starts the built WebInterface.dll, waits for port 80, does the two requests, then kills it.
        private const string Script = @"
import sys, json, time, socket, struct, fcntl, subprocess, urllib.request
fcntl.ioctl(socket.socket(socket.AF_INET, socket.SOCK_DGRAM), 0x8914, struct.pack('16sH', b'lo', 0x9))
p = subprocess.Popen(['dotnet', sys.argv[1]], stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
web = urllib.request.build_opener(urllib.request.ProxyHandler({}))
try:
    end = time.time() + 40
    while time.time() < end:
        try:
            print('PAGE ' + web.open('http://127.0.0.1/', timeout=2).read().decode()); break
        except Exception:
            if p.poll() is not None: print('EXITED', p.returncode); break
            time.sleep(0.5)
    req = urllib.request.Request('http://127.0.0.1/api/login', json.dumps({'user': 'admin', 'password': '1234'}).encode(), {'Content-Type': 'application/json'})
    print('LOGIN ' + web.open(req, timeout=10).read().decode())
finally:
    p.kill(); p.wait(10)
";

        [Fact]
        public async Task ProgramMain_ServesPageAndLoginOnPort80()
        {
            var dll = ChildProcess.Built("WebInterface", "net10.0", "WebInterface.dll");
            var data = Directory.CreateTempSubdirectory("wi-main-").FullName;
            var psi = new ProcessStartInfo("unshare") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { "-n", "python3", "-c", Script, dll })
                psi.ArgumentList.Add(a);
            psi.Environment["LORREVIO_PATH"] = data;
            using var proc = Process.Start(psi);
            var err = proc.StandardError.ReadToEndAsync();
            var output = proc.StandardOutput.ReadToEndAsync();
            try
            {
                Assert.True(proc.WaitForExit(60000), "timed out");
                var text = await output;
                Assert.True(text.Contains("PAGE <!doctype html>"), text + await err);
                Assert.Matches("LOGIN .*\"accessToken\":\"[^\"]+\"", text);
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

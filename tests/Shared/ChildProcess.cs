using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace TestSupport
{
    /// <summary>
    /// For the tests that run a program this repo builds as a child process, in its own data folder
    /// (LORREVIO_PATH) with free loopback ports.
    /// </summary>
    public static class ChildProcess
    {
        private static readonly HashSet<int> given = new HashSet<int>();

        // A free loopback port, never one handed out before in this test run.
        public static int FreePort()
        {
            lock (given)
                while (true)
                {
                    var l = new TcpListener(IPAddress.Loopback, 0);
                    l.Start();
                    int port = ((IPEndPoint)l.LocalEndpoint).Port;
                    l.Stop();
                    if (given.Add(port))
                        return port;
                }
        }

        public static bool Listening(int port)
        {
            try
            {
                using (var c = new TcpClient())
                    c.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>A built output: &lt;project&gt;/bin/&lt;configuration of these tests&gt;/&lt;tfm&gt;/&lt;file&gt;.</summary>
        public static string Built(string project, string tfm, string file)
        {
            // tests/<Project>.Tests/bin/<Configuration>/net10.0
            var dir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string config = dir.Parent.Name;
            while (!File.Exists(Path.Combine(dir.FullName, "WebReceiver.sln")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, project, "bin", config, tfm, file);
        }

        /// <summary>Starts program with LORREVIO_PATH = dataDir; each line it prints goes to note.</summary>
        public static Process Start(string program, string args, string workDir, string dataDir, Action<string> note)
        {
            var psi = new ProcessStartInfo(program, args)
            {
                WorkingDirectory = workDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.Environment["LORREVIO_PATH"] = dataDir;
            var process = Process.Start(psi);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) note(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) note(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>The built service (006) started with dotnet from its own folder.</summary>
        public static Process StartService(string args, string dataDir, Action<string> note)
        {
            var dll = Built("WebReceiverService", "net10.0", "WebReceiverService.dll");
            return Start("dotnet", ("\"" + dll + "\" " + args).Trim(), Path.GetDirectoryName(dll), dataDir, note);
        }
    }
}

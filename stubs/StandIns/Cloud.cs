// Stand-in for the cloud hosts the web interface calls (the sign-in service, the cloud API and the vendor's firmware
// catalogue): plain HTTP on 127.0.0.1. Settings.CloudUrl points at it.
//   POST .../verifyPassword       {email,password,returnSecureToken} -> 200 {idToken} for the known account, else 400
//   POST .../web/central/create   {pin} + "Authorization: Bearer <idToken>" -> 200 {result}, else 401 {erro}
//   GET  /fw/<MODEL>_v1r0p33.zip  a zip holding <MODEL>_v1r0p33.rad
//   GET  any other path           a product page whose .zip link names the model found in the path
//   GET  a path holding a string of Missing: 404 (a product page or a zip that fails)
// `StandIns cloud <port> [email password] [seconds]`
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class CloudStandIn : IDisposable
    {
        public const string FW_VERSION = "v1r0p33";
        private static readonly string[] MODELOS = { "CWR-128I", "CWR-128", "CWR-32", "CHR-128" };

        private readonly HttpListener listener = new HttpListener();
        private readonly string email;
        private readonly string password;
        private readonly List<string> tokens = new List<string>();
        private readonly List<string> pins = new List<string>();

        public Action<string> Log = s => { };

        /// <summary>Parts of paths answered with 404, e.g. "/produtos/chr-128" or "/fw/CWR-128_".</summary>
        public readonly List<string> Missing = new List<string>();

        public CloudStandIn(int port, string email, string password)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            this.email = email;
            this.password = password;
            listener.Prefixes.Add(Url + "/");
        }

        public int Port { get; }

        /// <summary>Base address: the value for Settings.CloudUrl.</summary>
        public string Url => "http://127.0.0.1:" + Port;

        /// <summary>Panel tokens (pins) received by central/create with a valid sign-in, oldest first.</summary>
        public List<string> Pins
        {
            get { lock (pins) return new List<string>(pins); }
        }

        public CloudStandIn Start()
        {
            listener.Start();
            new Thread(Run) { IsBackground = true }.Start();
            return this;
        }

        private void Run()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch
                {
                    return;
                }
                try
                {
                    Answer(ctx);
                }
                catch (Exception e)
                {
                    Log("cloud: " + e.Message);
                }
                finally
                {
                    ctx.Response.Close();
                }
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            Log("cloud: " + ctx.Request.HttpMethod + " " + path + " " + body);

            if (ctx.Request.HttpMethod == "POST" && path.EndsWith("/verifyPassword"))
            {
                var req = JObject.Parse(body);
                if ((string)req["email"] != email || (string)req["password"] != password)
                {
                    Send(ctx, 400, new JObject { ["error"] = new JObject { ["code"] = 400, ["message"] = "INVALID_PASSWORD" } });
                    return;
                }
                string token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                lock (tokens) tokens.Add(token);
                Send(ctx, 200, new JObject { ["email"] = email, ["idToken"] = token, ["registered"] = true, ["expiresIn"] = "3600" });
            }
            else if (ctx.Request.HttpMethod == "POST" && path.EndsWith("/web/central/create"))
            {
                string auth = ctx.Request.Headers["Authorization"] ?? "";
                bool valid;
                lock (tokens) valid = auth.StartsWith("Bearer ") && tokens.Contains(auth.Substring(7));
                if (!valid)
                {
                    Send(ctx, 401, new JObject { ["erro"] = "Token inválido" });
                    return;
                }
                string pin = (string)JObject.Parse(body)["pin"];
                if (string.IsNullOrEmpty(pin))
                {
                    Send(ctx, 400, new JObject { ["erro"] = "PIN inválido" });
                    return;
                }
                lock (pins) pins.Add(pin);
                Send(ctx, 200, new JObject { ["result"] = "ok" });
            }
            else if (ctx.Request.HttpMethod == "GET" && Missing.Exists(path.Contains))
            {
                ctx.Response.StatusCode = 404;
            }
            else if (ctx.Request.HttpMethod == "GET" && path.StartsWith("/fw/") && path.EndsWith(".zip"))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var entry = archive.CreateEntry(name + ".rad").Open())
                {
                    // A small firmware image: 1 KiB of a counting pattern.
                    for (int i = 0; i < 1024; i++)
                        entry.WriteByte((byte)i);
                }
                ctx.Response.ContentType = "application/zip";
                ctx.Response.OutputStream.Write(zip.ToArray());
            }
            else if (ctx.Request.HttpMethod == "GET")
            {
                string modelo = Array.Find(MODELOS, m => path.ToUpper().Contains(m));
                if (modelo == null)
                {
                    ctx.Response.StatusCode = 404;
                    return;
                }
                if (modelo == "CWR-128I")
                    modelo = "CWR-128i";
                string html = "<html><body><h1>" + modelo + "</h1><a href=\"" + Url + "/fw/" + modelo + "_" + FW_VERSION +
                    ".zip\">Firmware</a></body></html>";
                ctx.Response.ContentType = "text/html; charset=utf-8";
                ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(html));
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
        }

        private static void Send(HttpListenerContext ctx, int status, JObject json)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None)));
        }

        public void Dispose()
        {
            if (listener.IsListening)
                listener.Stop();
            listener.Close();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("uso: StandIns cloud <porta> [email senha] [segundos]");
                return 2;
            }
            int seconds = args.Length == 2 ? int.Parse(args[1]) : args.Length > 3 ? int.Parse(args[3]) : 600;
            string email = args.Length >= 3 ? args[1] : "admin@example.com";
            string password = args.Length >= 3 ? args[2] : "123456";
            using (var cloud = new CloudStandIn(int.Parse(args[0]), email, password) { Log = Console.WriteLine }.Start())
            {
                Console.WriteLine("cloud: " + cloud.Url + " account " + email + " for " + seconds + " s");
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
            }
            return 0;
        }
    }
}

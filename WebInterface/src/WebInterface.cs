/*
 * Hosts the ASP.NET Core web front end, which serves a single-page app from the web folder along
 * with MVC controllers and WebSockets. The caller first stores shared values through the setters.
 * Run then saves the ports and starts RunServer on a thread-pool task. RunServer builds a Kestrel
 * host with an HTTP listener, an optional HTTPS listener and file logging, and uses this class as
 * its startup. The host calls ConfigureServices and Configure on an instance it creates itself, so
 * those methods see only static fields. Stop cancels the token that ends the host.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Lorrevio.Database;
using Lorrevio.CommonLib;
using System;
using Microsoft.Extensions.Logging;
using System.IO;
using WebInterface.WebSocketComm;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using WebInterface.Controllers.Filter;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.SpaServices.StaticFiles;
using Newtonsoft.Json;
using WebReceiverCore;

namespace WebInterface
{
    public class WebInterface
    {
        /// <summary>
        /// Copied from source in Run and passed to RunAsync, so cancelling source stops the host.
        /// </summary>
        CancellationToken token;
        /// <summary>
        /// Static, like the other shared fields, so every instance sees what the setters stored,
        /// including the one the host creates through UseStartup.
        /// </summary>
        public static DatabaseAccess database;
        public static WebReceiver WebReceiver;
        public static ResetCallback Reset;
        public delegate void ResetCallback();
        private static string CurrentFolder;
        private static Task service;
        /// <summary>
        /// Set by Run. An httpsPort of 0, or one equal to httpPort, leaves HTTPS closed.
        /// </summary>
        private static ushort httpPort, httpsPort;
        /// <summary>
        /// sRedirect holds the requested redirect. redirect is the value Configure reads, and it is
        /// copied over only when HTTPS opens.
        /// </summary>
        private static bool sRedirect;
        private static bool redirect = false;
        public static readonly string WebPagesSource = "web";
        public static System.Collections.Concurrent.BlockingCollection<Evento> EventQueue { get; set; }
        public static System.Collections.Generic.List<Central> ListCentrais { get; set; }
        public static System.Collections.Generic.List<CommonLib.Models.ContaCentral> ListContasCentral { get; set; }
        readonly CancellationTokenSource source = new CancellationTokenSource();

        public WebInterface()
        {
        }

        public void SetCurrentFolder(string currentFolder)
        {
            CurrentFolder = currentFolder;
        }

        public WebInterface(ResetCallback reset)
        {
            Reset = reset;
        }

        public void SetDatabaseAccess(DatabaseAccess dbAccess)
        {
            database = dbAccess;
        }

        public void SetEventQueue(System.Collections.Concurrent.BlockingCollection<Evento> eventQueue)
        {
            EventQueue = eventQueue;
        }

        public void SetCentralList(System.Collections.Generic.List<Central> listCentrais)
        {
            ListCentrais = listCentrais;
        }

        public void SetCentralAccountList(System.Collections.Generic.List<CommonLib.Models.ContaCentral> listContasCentral)
        {
            ListContasCentral = listContasCentral;
        }

        public void SetWebReceiver(WebReceiver webReceiver)
        {
            WebReceiver = webReceiver;
        }

        /// <summary>
        /// Hands the dynamic JSON unchanged to WebSocketProcess.CommandCallback.
        /// </summary>
        public void SendCommand(dynamic json)
        {
            WebSocketProcess.CommandCallback(json);
        }

        public void RunServer()
        {
            var host = WebHost.CreateDefaultBuilder()
                .ConfigureKestrel((context, options) =>
                {
                    // IPAddress.Parse throws on text that is not an IP address. The HTTP listener
                    // opens in every case.
                    var endereco = IPAddress.Parse(CommonLib.Settings.Settings.GetInstance().ListenAddress);
                    options.Listen(endereco, httpPort);

                    // HTTPS is opened only when a nonzero port differs from the HTTP port and
                    // certificate.pfx is in CurrentFolder. Only then is the redirect flag copied, so
                    // redirection never points at an HTTPS listener that was not opened.
                    if (httpsPort > 0 && httpPort != httpsPort && File.Exists(Path.Combine(CurrentFolder, "certificate.pfx")))
                    {
                        redirect = sRedirect;

                        options.Listen(endereco, httpsPort,
                            opts => opts.UseHttps(Path.Combine(CurrentFolder, "certificate.pfx"), "CERTIFICATE_PASSWORD"));
                    }
                })
                .ConfigureLogging((ctx, builder) =>
                {
                    Directory.CreateDirectory(Utils.LogPath);

                    builder.AddFile(c =>
                    {
                        c.RootPath = Utils.Path;
                        c.BasePath = "logs";
                        c.FileEncodingName = "utf-8";
                        c.DateFormat = "dd/MM/yyyy";
                        c.CounterFormat = "000";
                        c.BasePath = "logs";
                        // 10485760 bytes is 10 × 1024 × 1024. Once a file passes that size,
                        // logging moves to the next counter value, formatted with three digits:
                        // web-000.log, then web-001.log.
                        c.MaxFileSize = 10485760;
                        c.FileAccessMode = Karambolo.Extensions.Logging.File.LogFileAccessMode.KeepOpenAndAutoFlush;
                        c.Files = new[] { new Karambolo.Extensions.Logging.File.LogFileOptions { Path = "web-<counter>.log" } };
                    });
                })
                .UseStartup<WebInterface>()
                .Build();

            // RunAsync is not awaited, so RunServer returns at once and the host runs until the
            // token is cancelled; a failure to start (a port in use) is logged when it happens.
            host.RunAsync(token).ContinueWith(t => SomethingWentWrong(t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
        }

        public static void SomethingWentWrong(string error)
        {
            Utils.PrintError(error);
        }

        /// <summary>
        /// Exceptions thrown inside RunServer surface in the service task, not in this catch.
        /// </summary>
        public void Run(ushort httpPort, ushort httpsPort, bool redirect)
        {
            WebInterface.httpPort = httpPort;
            WebInterface.httpsPort = httpsPort;
            sRedirect = redirect;

            try
            {
                token = source.Token;
                // Cancelling through Stop logs "Server has shutdown" through this callback.
                token.Register(() => SomethingWentWrong("Server has shutdown"));
                service = Task.Run(() => RunServer(), token);
            }
            catch (Exception ex)
            {
                Utils.PrintError(ex.Message);
            }
        }

        /// <summary>
        /// Cancelling source ends the host started with RunAsync(token) and fires the callback
        /// registered in Run.
        /// </summary>
        public void Stop()
        {
            if (source != null)
            {
                source.Cancel();
            }
        }

        /// <summary>
        /// Lets JWTService add its services. Registers the CORS policy _cors that Configure
        /// applies, allowing any origin, header and method, along with SPA static files rooted at
        /// the web folder and MVC with the exception filter.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            var jwtService = new Controllers.JWTService(services);
            jwtService.Configure();
            services.AddCors(options =>
                options.AddPolicy("_cors",
                    builder =>
                    {
                        builder.AllowAnyHeader();
                        builder.AllowAnyOrigin();
                        builder.AllowAnyMethod();
                    }));
            services.AddSpaStaticFiles(configuration => { configuration.RootPath = WebPagesSource; });
            services.AddMvc(options =>
            {
                options.Filters.Add(new HttpResponseExceptionFilter());
                // Endpoint routing is off so that UseMvc and its route table in Configure can be
                // used.
                options.EnableEndpointRouting = false;
            })
            // Add the `Newtonsoft.Json` based JSON serializer.
            .AddNewtonsoftJson(options =>
            {
                options.SerializerSettings.DateFormatString = "dd/MM/yyyy HH:mm:ss";
                // Null properties are left out of responses. Dates are written day first, with a
                // 24-hour time.
                options.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
            })
            .SetCompatibilityVersion(CompatibilityVersion.Version_2_2);
        }

        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            // CurrentFolder must be set through SetCurrentFolder before the host starts, since it
            // becomes the content root here.
            env.ContentRootPath = CurrentFolder;

            Utils.PrintDebug("Starting Webreceiver");

            if (env.IsDevelopment())
            {
                app.UseExceptionHandler("/error-dev");
            }
            else
            {
                app.UseExceptionHandler("/error");
            }

            // True only when RunServer opened HTTPS and the caller asked for redirection.
            if (redirect)
            {
                app.UseHttpsRedirection();
            }

            // UseDefaultFiles runs before UseStaticFiles so that a folder request is rewritten to
            // its default file and then served.
            app.UseDefaultFiles();
            app.UseStaticFiles();
            app.UseSpaStaticFiles();

            // Pings every 120 seconds keep idle sockets alive. The receive buffer is 4 × 1024 =
            // 4096 bytes.
            var webSocketOptions = new WebSocketOptions()
            {
                KeepAliveInterval = TimeSpan.FromSeconds(120),
                ReceiveBufferSize = 4 * 1024
            };

            // Middleware added to spa.ApplicationBuilder runs before the SPA fallback. WebSockets,
            // CORS and MVC routes are tried first, and any request still unhandled gets the SPA's
            // default page.
            app.UseSpa((spa) =>
            {
                spa.Options.SourcePath = WebPagesSource;
                spa.ApplicationBuilder.UseWebSockets(webSocketOptions);
                spa.ApplicationBuilder.UseCors("_cors");
                spa.ApplicationBuilder.UseMvc(routes =>
                {
                    // "/" maps to Home's Index action, and "/Foo" maps to the Foo controller's
                    // Index action.
                    routes.MapRoute(name: "default", template: "{controller=Home}/{action=Index}");
                });
            });
        }
    }
}

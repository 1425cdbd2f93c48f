/*
 * Exposes an administrator-only JSON API that reads and updates the monitoring connection settings
 * held in the shared object returned by Settings.GetInstance(). GET projects those settings into a
 * JObject whose fields depend on client or server mode. POST checks the body field by field in a
 * fixed order, then writes the values into that shared object and persists them with Commit. If
 * any value tied to the main or backup connection changed, it fires WebInterface.Reset. Any
 * InternalException raised along the way triggers RollBack and is turned into an error response by
 * InternalExceptionResponse.
 */
using System;
using CommonLib.Settings;
using Lorrevio.CommonLib;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json.Linq;

namespace WebInterface.Controllers
{
    /// <summary>
    /// The [controller] token resolves to "monitoring", so the routes are api/settings/monitoring
    /// and api/settings/monitoring/update.
    /// </summary>
    [Route("api/settings/[controller]")]
    [ApiController]
    [Produces("application/json")]
    [Authorize("Bearer", Roles = "Administrador")]
    public class MonitoringController : Controller
    {
        [HttpGet]
        public IActionResult Get()
        {
            try
            {
                var settings = Settings.GetInstance();
                dynamic json = new JObject();
                json.keepAlive = settings.KeepAlive;
                // In client mode the body also carries the backup flag and the main server
                // address. In server mode monitoringURL is left out and enableBackupPort is
                // reported as false whatever is stored.
                json.monitoring = settings.IsClient() ? "client" : "server";

                if (settings.IsClient())
                {
                    json.enableBackupPort = settings.EnableBackupPort;
                    json.monitoringURL = settings.MainServer;
                }
                else
                {
                    json.enableBackupPort = false;
                }

                json.monitoringPort = settings.MainServerPort;
                json.backupURL = settings.BackupServer;
                json.backupPort = settings.BackupServerPort;
                json.apiKey = settings.ApiKey;

                return Ok(json);
            }
            catch (InternalException e)
            {
                // Only InternalException is mapped here; any other exception propagates out of the
                // action.
                return InternalExceptionResponse.GetResponse(e);
            }
        }

        [HttpPost("update")]
        public IActionResult Set(object json)
        {
            try
            {
                if (!((JObject)json).ContainsKey("monitoring"))
                {
                    throw new InternalException("Software de monitoramento não informado");
                }

                var isClient = false;

                // This stored value is never used, because the assignment inside the later try
                // replaces it before any read.
                var backupEnabled = Settings.GetInstance().EnableBackupPort;

                try
                {
                    // Only the exact strings client and server pass this check; any other value is
                    // rejected.
                    if ((((dynamic)json).monitoring != "client") && (((dynamic)json).monitoring != "server"))
                    {
                        throw new InternalException("Opção de software de monitoramento inválida");
                    }

                    isClient = ((string)((dynamic)json).monitoring == "client");
                }
                catch (FormatException)
                {
                    throw new InternalException("JSON inválido");
                }

                if (isClient && !((JObject)json).ContainsKey("monitoringURL"))
                {
                    throw new InternalException("Informe a URL/IP do software de monitoramento");
                }

                // This field is required only in client mode.
                if (isClient && !((JObject)json).ContainsKey("enableBackupPort"))
                {
                    throw new InternalException("Uso da porta de backup não informada");
                }

                try
                {
                    // Because of short-circuiting, server mode forces backupEnabled to false
                    // without reading enableBackupPort. For example, monitoring "server" with
                    // enableBackupPort true still yields false.
                    backupEnabled = isClient && (bool)(((dynamic)json).enableBackupPort);
                }
                catch (FormatException)
                {
                    throw new InternalException("JSON inválido");
                }

                // The backup address and port are required only when backup is enabled.
                if (backupEnabled && (!((JObject)json).ContainsKey("backupURL") || !((JObject)json).ContainsKey("backupPort")))
                {
                    throw new InternalException("Informe a URL/IP e porta do software de monitoramento de backup");
                }

                if (!((JObject)json).ContainsKey("monitoringPort"))
                {
                    throw new InternalException("Informe a URL/IP do software de monitoramento");
                }

                if (!((JObject)json).ContainsKey("keepAlive"))
                {
                    throw new InternalException("String de heartbeat não informado");
                }

                string monitoringURL;
                ushort monitoringPort;
                string backupURL;
                ushort backupPort;
                string keepAlive;

                // Absent optional fields come through as null, and a missing backupPort becomes 0.
                // A port such as 70000 is above the ushort maximum of 65535 and throws
                // OverflowException, which is reported as "JSON inválido".
                try
                {
                    monitoringURL = (string)((dynamic)json).monitoringURL;
                    monitoringPort = (ushort)((dynamic)json).monitoringPort;
                    backupURL = (string)((dynamic)json).backupURL;
                    backupPort = (ushort?)((dynamic)json).backupPort ?? 0;
                    keepAlive = (string)((dynamic)json).keepAlive;
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    throw new InternalException("JSON inválido");
                }
                
                // The port availability check runs only in server mode.
                if (!isClient && !Settings.GetInstance().CheckPort(SERVER_PORT.Monitoring, monitoringPort))
                {
                    throw new InternalException("Porta do software de Monitoramento em uso");
                }

                if (isClient)
                {
                    // Check if monitoring server is a valid IP or URL
                    UriHostNameType hostNameType = Uri.CheckHostName(monitoringURL);

                    if ((hostNameType == UriHostNameType.Unknown) || (hostNameType == UriHostNameType.Basic))
                    {
                        throw new InternalException("URL/IP do software de monitoramento inválido");
                    }

                    if (backupEnabled)
                    {
                        // Check if monitoring server is a valid IP or URL
                        UriHostNameType backupHostNameType = Uri.CheckHostName(backupURL);

                        if ((backupHostNameType == UriHostNameType.Unknown) || (backupHostNameType == UriHostNameType.Basic))
                        {
                            throw new InternalException("URL/IP do software de monitoramento de backup inválido");
                        }
                    }
                }

                // keepAlive must be 1 to 32 characters long.
                if((keepAlive.Length) < 1 || (keepAlive.Length > 32))
                {
                    throw new InternalException("String de keepAlive inválida");
                }

                var reset = false;

                //Warns any change in parameters related directly to the localServer socket.
                reset |= (Settings.GetInstance().MainServer != monitoringURL);
                // These comparisons run before any assignment so they see the old values. A change
                // to KeepAlive alone leaves reset false.
                reset |= (Settings.GetInstance().MainServerPort != monitoringPort);
                reset |= (Settings.GetInstance().BackupServer != backupURL);
                reset |= (Settings.GetInstance().BackupServerPort != backupPort);
                reset |= (Settings.GetInstance().EnableBackupPort != backupEnabled);
                reset |= (Settings.GetInstance().IsClient() != isClient);

                // These writes change the shared settings before Commit. If Commit fails, the
                // thrown exception reaches the catch, which calls RollBack.
                Settings.GetInstance().MainServer = monitoringURL;
                Settings.GetInstance().MainServerPort = monitoringPort;
                Settings.GetInstance().BackupServer = backupURL;
                Settings.GetInstance().BackupServerPort = backupPort;
                Settings.GetInstance().EnableBackupPort = backupEnabled;
                Settings.GetInstance().KeepAlive = keepAlive;
                // The mode is stored through SoftwareAutomacao using the two strings shown.
                Settings.GetInstance().SoftwareAutomacao = isClient ? "moni" : "sigma";

                if (!Settings.GetInstance().Commit())
                {
                    throw new InternalException("Falha ao salvar a configuração");
                }

                if (reset)
                {
                    // Reset runs only after a successful commit. If no handler is attached,
                    // nothing happens.
                    WebInterface.Reset?.Invoke();
                }

                // reset is returned so the caller can tell whether the connection is being
                // restarted.
                return Ok(new
                {
                    success = "Configurações alteradas com sucesso",
                    reset
                });
            }
            catch (InternalException e)
            {
                Utils.PrintError(e.Message);

                // RollBack also runs on validation failures that happen before any setting was
                // written.
                Settings.GetInstance().RollBack();

                return InternalExceptionResponse.GetResponse(e);
            }
        }
    }
}

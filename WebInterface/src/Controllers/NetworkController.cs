/*
 * Reads and updates the server's HTTP and HTTPS port settings through a shared settings instance,
 * restricted to the administrator role. The GET action reports the stored values. The update
 * action validates the whole request first, then checks both ports, then writes the new values,
 * then commits them. Any InternalException along the way rolls the instance back and becomes an
 * error response. A restart hook runs only after a successful commit, and only if a value actually
 * changed.
 */
using System;
using CommonLib.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;

namespace WebInterface.Controllers
{
    [Route("api/settings/[controller]")]
    [ApiController]
    [Authorize("Bearer", Roles = "Administrador")]
    [Produces("application/json")]
    public class NetworkController : Controller
    {
        [HttpGet]
        public IActionResult Get()
        {
            try
            {
                Settings settings = Settings.GetInstance();
                dynamic json = new JObject();
                json.httpPort = settings.HttpPort;
                // httpsEnabled is set explicitly so the key is present even when the HTTPS fields
                // are left out.
                json.httpsEnabled = false;
                // A stored HTTPS port of 0 means HTTPS is disabled, and httpsPort and
                // httpsRedirection are then left out of the response.
                if (settings.HttpsPort > 0)
                {
                    json.httpsEnabled = true;
                    json.httpsPort = settings.HttpsPort;
                    json.httpsRedirection = settings.HttpsRedirection;
                }
                return Ok(json);
            }
            catch (InternalException ex)
            {
                return InternalExceptionResponse.GetResponse(ex);
            }
        }

        [HttpPost("update")]
        public IActionResult Set([FromBody] dynamic json)
        {

            try
            {
                bool reset = false;

                // Both keys are required on every request, even when HTTPS is being turned off.
                if (!json.ContainsKey("httpPort"))
                    throw new InternalException("Informe o valor da porta HTTP");

                if (!json.ContainsKey("httpsEnabled"))
                    throw new InternalException("Valor de httpsEnabled inválido");
                
                ushort httpPort;
                bool httpsEnabled;
                try
                {
                    // The casts reject values that don't fit: for example, an httpPort of 70000
                    // overflows ushort, and "abc" fails to parse. Either case is reported as
                    // invalid JSON.
                    httpPort = (ushort)json.httpPort;
                    httpsEnabled = (bool)json.httpsEnabled;
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    throw new InternalException("JSON inválido");
                }

                bool httpsRedirection = false;
                ushort httpsPort = 0;
                // httpsPort and httpsRedirection are read only when HTTPS is enabled. Otherwise
                // they keep 0 and false, which is how a disabled HTTPS is stored.
                if (httpsEnabled)
                {
                    if (!json.ContainsKey("httpsPort"))
                        throw new InternalException("Valor da porta HTTPS inválida");

                    if (!json.ContainsKey("httpsRedirection"))
                        throw new InternalException("Valor de httpsRedirection inválido");
                    try
                    {
                        httpsRedirection = (bool)json.httpsRedirection;
                        httpsPort = (ushort)json.httpsPort;
                    }
                    catch (Exception e) when (e is FormatException || e is OverflowException)
                    {
                        throw new InternalException("JSON inválido");
                    }

                    // For example, port 8080 for both HTTP and HTTPS is refused before any
                    // port-availability check runs.
                    if (httpPort == httpsPort)
                        throw new InternalException("A porta HTTP deve ser diferente da porta HTTPS");
                }

                // Availability is checked before anything is written, so a port that is in use
                // aborts the request with the settings untouched.
                if (!Settings.GetInstance().CheckPort(SERVER_PORT.HTTP, httpPort))
                    throw new InternalException("O valor da Porta HTTP está em uso");

                if (httpsEnabled && !Settings.GetInstance().CheckPort(SERVER_PORT.HTTPS, httpsPort))
                    throw new InternalException("O valor da Porta HTTPS está em uso");

                // When HTTPS is disabled, httpsPort is 0 here. Turning off HTTPS that was on port
                // 443 therefore compares 443 with 0, and reset becomes true.
                reset |= Settings.GetInstance().HttpPort != httpPort;
                reset |= Settings.GetInstance().HttpsPort != httpsPort;
                reset |= Settings.GetInstance().HttpsRedirection != httpsRedirection;

                // These assignments change only the shared in-memory instance; Commit persists
                // them.
                Settings.GetInstance().HttpPort = httpPort;
                if (httpsEnabled)
                {
                    Settings.GetInstance().HttpsPort = httpsPort;
                    Settings.GetInstance().HttpsRedirection = httpsRedirection;
                }
                else
                {
                    Settings.GetInstance().HttpsPort = 0;
                    Settings.GetInstance().HttpsRedirection = false;
                }
                if (!Settings.GetInstance().Commit())
                    throw new InternalException("Falha ao salvar a configuração");
                // The reset handler may be null, in which case nothing is invoked and the response
                // still reports reset as true.
                if(reset)
                    WebInterface.Reset?.Invoke();

                return Ok(new { status = "Configurações alteradas com sucesso", reset });
            }
            catch (InternalException ex)
            {
                Utils.PrintError(ex.Message);
                // Undoes in-memory assignments made before the failure, such as values written
                // just before a failed Commit.
                Settings.GetInstance().RollBack();
                return InternalExceptionResponse.GetResponse(ex);
            }
        }
    }
}

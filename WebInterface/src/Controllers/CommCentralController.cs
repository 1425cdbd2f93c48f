/*
 * Provides administrator-only JSON endpoints under api/settings that read and change the
 * communication settings held by the Settings singleton: the device socket port, the disconnection
 * event delay, the communication password, whether devices may connect without a password, and the
 * API key. Each action checks its input and throws InternalException on any rule it breaks, and
 * InternalExceptionResponse.GetResponse turns that exception into the response. After a successful
 * save, the change is pushed into running components: a port change invokes WebInterface.Reset,
 * and password settings are passed to the WebReceiver singleton only after Settings.Commit
 * succeeds.
 */
using CommonLib.Crypto;
using CommonLib.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Lorrevio.CommonLib;
using WebReceiverCore;

namespace WebInterface.Controllers
{
    [Route("api/settings")]
    [ApiController] 
    [Authorize("Bearer")]
    [Produces("application/json")]
    public class CommCentralController : Controller
    {
        [HttpGet("centralConfig")]
        [Authorize(Roles = "Administrador")]
        public IActionResult GetPort()
        {
            // Only InternalException becomes a response here. Any other exception thrown by
            // Settings or Hash leaves the action.
            try
            {
                return Ok(new
                {
                    tcpPort = Settings.GetInstance().DevicesWebsocketPort,
                    discEventDelay = Settings.GetInstance().DisconnectionEventDelay,
                    password = Hash.DecryptPwCom(Settings.GetInstance().CryptPassword),
                    passwordDefault = Settings.GetInstance().PasswordDefault
                });
            }

            catch (InternalException ex)
            {
                return InternalExceptionResponse.GetResponse(ex);
            }
        }

        [HttpPost("centralConfig")]
        [Authorize(Roles = "Administrador")]
        public IActionResult SetCommTCP([FromBody] dynamic json)
        {

            try
            {
                int discEventDelay;
                ushort tcpPort;
                // Tells the client whether saving the port triggered a restart.
                bool reset = false;

                // Both keys are required, and a missing key fails before any value is converted.
                if (!json.ContainsKey("tcpPort"))
                {
                    throw new InternalException("Informe a porta TCP");
                }

                if (!json.ContainsKey("discEventDelay"))
                {
                    throw new InternalException("Informe o delay de falha de conexão");
                }

                // Converting a dynamic value to ushort or int can throw at runtime when the value
                // does not fit the target type. Every such failure becomes one generic
                // invalid-values error.
                try
                {
                    tcpPort = json.tcpPort;
                    discEventDelay = json.discEventDelay;
                }
                catch
                {
                    throw new InternalException("Valores inválidos");
                }

                // A ushort cannot be negative, so this check rejects only 0. The type already caps
                // the port at 65535.
                if (tcpPort < 1)
                {
                    throw new InternalException("Valor de porta TCP Inválido");
                }

                // The range is inclusive, so 1 and 60 are accepted and 0 or 61 are rejected.
                if (discEventDelay < 1 || discEventDelay > 60)
                {
                    throw new InternalException("O delay deve ser entre 1 e 60 minutos");
                }

                // The port is checked before anything is written, so a port that is already in use
                // leaves the settings untouched.
                if (!Settings.GetInstance().CheckPort(SERVER_PORT.DEVICES_SOCKET, tcpPort))
                {
                    throw new InternalException("Esta porta já está em uso");
                }

                // The current port is read before SetPort so the comparison below can detect a
                // real change.
                ushort portAtual = Settings.GetInstance().DevicesWebsocketPort;

                // The delay is assigned before SetPort, so a failing SetPort still leaves the new
                // delay in the Settings instance.
                Settings.GetInstance().DisconnectionEventDelay = discEventDelay;

                if (!Settings.GetInstance().SetPort(SERVER_PORT.DEVICES_SOCKET, tcpPort))
                {
                    throw new InternalException("Falha ao salvar as configurações");
                }

                // If the old port was 8080 and the new one is 8080, nothing restarts and reset is
                // false. If the new port is 9090, Reset runs when a handler is attached, and reset
                // is true even when no handler is set.
                if (portAtual != tcpPort)
                {
                    WebInterface.Reset?.Invoke();
                    reset = true;
                }

                return Ok(new { message = "Porta alterada com sucesso", reset = reset });
            }

            catch (InternalException ex)
            {
                return InternalExceptionResponse.GetResponse(ex);
            }

        }

        [HttpPost("commPassword")]
        [Authorize(Roles = "Administrador")]
        public IActionResult SetCommPassword([FromBody] dynamic json)
        {
            try
            {
                if (!json.ContainsKey("password"))
                {
                    throw new InternalException("Informe a senha de comunicação");
                }

                // The length limits are inclusive: 6 and 32 characters pass, while 5 or 33 fail.
                if (((string)json.password).Length < 6 || ((string)json.password).Length > 32)
                {
                    throw new InternalException("A senha de comunicação deve conter entre 6-32 caracters");
                }

                if (!Settings.GetInstance().SetCommPassword((string)json.password))
                {
                    throw new InternalException("Falha ao salvar a configuração");
                }

                // The receiver gets the HashPassword value that Settings derived, not the raw
                // text, and only once Commit reports success.
                if (Settings.GetInstance().Commit())
                {
                    WebReceiver.GetInstance().UpdatePassword(Settings.GetInstance().HashPassword);

                    if (((string)json.password).Length > 0)
                    {
                        // The plain password is also written through gravaFilePasswds, using a
                        // fixed tag argument.
                        Lorrevio.CommonLib.Utils.gravaFilePasswds((string)json.password,"comunicRadCWB");
                    }

                    return Ok(new { message = "Senha de comunicação alterada com sucesso" });
                }

                throw new InternalException("Falha ao alterar a senha de comunicação");

            }
            catch(InternalException ex)
            {
                return InternalExceptionResponse.GetResponse(ex);
            }            
        }

        [HttpPost("commDefaultPassword")]
        [Authorize(Roles = "Administrador")]
        public IActionResult SetCommDefaultPassword([FromBody] dynamic json)
        {
            try
            {
                if (!json.ContainsKey("passwordDefault"))
                {
                    throw new InternalException("Informe se vai permitir centrais sem senha de comunicação");
                }
       
                // The value must cast to bool. The flag is saved and then committed before the
                // receiver learns of it.
                if (!Settings.GetInstance().SetCommDefaultPassword((bool)json.passwordDefault))
                {
                    throw new InternalException("Falha ao salvar a configuração");
                }

                if (Settings.GetInstance().Commit())
                {
                    // The receiver gets PasswordDefault read back from Settings after the commit,
                    // not the request value.
                    WebReceiver.GetInstance().UpdateDefaultPassword(Settings.GetInstance().PasswordDefault);

                    return Ok(new { message = "Opção sem senha de comunicação alterada com sucesso" });
                }

                throw new InternalException("Falha ao alterar a permissão sem senha de comunicação");

            }
            catch (InternalException ex)
            {
                return InternalExceptionResponse.GetResponse(ex);
            }
        }

        [HttpGet("genNewApiKey")]
        [Authorize(Roles = "Administrador")]
        public IActionResult GenerateApiKey()
        {
            try
            {
                // A new key replaces the old one in memory, and the key is returned only if Commit
                // persists it.
                Settings.GetInstance().GenerateApiKey();

                if (Settings.GetInstance().Commit())
                {
                    return Ok(new { apikey = Settings.GetInstance().ApiKey });
                }

                throw new InternalException("Falha ao deletar a API Key");
            }
            catch (InternalException ex)
            {
                return InternalExceptionResponse.GetResponse(ex);
            }
        }

        [HttpGet("delApiKey")]
        [Authorize(Roles = "Administrador")]
        public IActionResult DelApiKey() 
        {
            // The key is cleared before the try block, and Commit then persists the null value.
            Settings.GetInstance().ApiKey = null;

            try
            {
                if (Settings.GetInstance().Commit())
                {
                    return Ok(new { message = "ok"});
                }

                throw new InternalException("Falha ao deletar a API Key");
            }
            catch (InternalException ex)
            {
                return InternalExceptionResponse.GetResponse(ex);
            }
        }

        [HttpGet("apiKey")]
        [Authorize(Roles = "Administrador")]
        public IActionResult GetApikey()
        {
            try
            {
                // After DelApiKey, this returns the null that was stored, so apikey is null in the
                // JSON.
                return Ok(new { apikey = Settings.GetInstance().ApiKey});
            }
            catch(InternalException ex)
            {
                return InternalExceptionResponse.GetResponse(ex);
            }

        }

    }
}

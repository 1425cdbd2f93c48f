/*
 * Checks and stores a new numeric password for administrators. The value is written to the shared
 * settings and committed, then passed to Utils for "UsuarioMaster". Any failure raises
 * InternalException, whose handler rolls the settings back and returns the error response.
 */
using System.Security.Claims;

using CommonLib.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Lorrevio.CommonLib;

namespace WebInterface.Controllers {
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Produces("application/json")]
    public class PasswordController : Controller {

        [HttpPost]
        [Authorize(Roles="Administrador")]
        public IActionResult SetPassword(dynamic json) {
            try {

                if (!json.ContainsKey("password")) {
                    throw new InternalException("Informe o valor da senha");
                }

                string newPassword = json.password;
                if (newPassword == null || (newPassword.Length != 4 && newPassword.Length != 6)) {
                    throw new InternalException("A senha deve conter 4 ou 6 dígitos");
                }

                uint number;
                // NumberStyles.None accepts only digits, so "0123" passes while "+123", " 123" or
                // "12a4" fail. Six digits reach at most 999999, which fits in a uint.
                if (!uint.TryParse(newPassword, System.Globalization.NumberStyles.None, null, out number)) {
                    throw new InternalException("A senha deve conter apenas números");
                }

                Settings.GetInstance().SetPassword(newPassword);
                if (!Settings.GetInstance().Commit()) {
                    throw new InternalException("Falha ao atualizar a senha");
                }

                // This runs only after Commit succeeds, so the file gets a password the settings
                // already hold.
                Utils.gravaFilePasswds(newPassword, "UsuarioMaster");

                return Ok(new {
                    message = "ok"
                });
            } catch (InternalException ex) {
                // This also runs for failed validation, when SetPassword was never called.
                Settings.GetInstance().RollBack();
                return InternalExceptionResponse.GetResponse(ex);
            }
        }
    }
}

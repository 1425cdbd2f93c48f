/*
 * Exposes administrator-only endpoints under api/settings/cloud for reading and storing cloud
 * account credentials. GET reports the stored email. POST first checks the email format, then
 * sends a sign-in request with the given email and password, and stores the pair only after that
 * request completes without throwing. Failures come back as 400 responses carrying a message.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Lorrevio.Cloud;

namespace WebInterface.Controllers
{
    [Route("api/settings")]
    [ApiController]
    [Authorize("Bearer")]
    [Produces("application/json")]
    public class Cloud : Controller
    {
        [HttpGet("cloud")]
        [Authorize(Roles = "Administrador")]
        public IActionResult Get()
        {
            try
            {

                var connection = new CloudCredential();
                return Ok(new
                {
                    email = connection.Email
                });
            }
            catch (InternalException e)
            {
                return InternalExceptionResponse.GetResponse(e);
            }
        }


        [HttpPost("cloud")]
        [Authorize(Roles = "Administrador")]
        public IActionResult Set(dynamic json)
        {
            try
            {
                // The dynamic email value is cast to a string before validation; a malformed
                // address stops here, before any network request is made.
                if (!Lorrevio.CommonLib.Utils.IsValidEmail((string)json.email))
                {
                    throw new InternalException("Email inválido");
                }

                try
                {
                    var email = (string)json.email;
                    var password = (string)json.password;

                    var requestContent = Connection.GetFirebaseRequestContent(email, password);

                    // Blocking on Result waits for the sign-in request; if it faults, the
                    // exception reaches the general catch below and becomes the "Login inválido"
                    // message.
                    var result = Connection.SendPostRequest(Connection.Url(Connection.GOOGLE_API_URL), requestContent).Result;

                    var credmanager = new CloudCredential();

                    if (!credmanager.SetCredentials(email, password))
                    {
                        throw new InternalException("Falha ao salvar as credenciais");
                    }
                }
                catch (InternalException)
                {
                    // Rethrowing keeps an InternalException's own message instead of letting the
                    // general catch replace it with the login error.
                    throw;
                }
                catch
                {
                    throw new InternalException("Login inválido");
                }


                return Ok(new
                {
                    message = "ok"
                });
            }
            catch (InternalException e)
            {
                return InternalExceptionResponse.GetResponse(e);
            }
        }
    }
}

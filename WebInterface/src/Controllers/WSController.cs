/*
 * Opens websocket sessions on the shared WebSocketConnection. The root GET needs a Bearer token
 * and passes the caller's role and name claims to Recv. The "auth" GET checks a query-string API
 * key against the settings and hands the context to APIRecv.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

using CommonLib.Settings;
using WebInterface.WebSocketComm;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using System.Collections.Generic;

namespace WebInterface.Controllers {
    [Route("api/ws")]
    public class WSController : Controller {

        [Authorize(AuthenticationSchemes = "Bearer")]
        [HttpGet]
        public async Task Get() {
            HttpContext context = ControllerContext.HttpContext;

            ClaimsIdentity identity = this.HttpContext.User.Identity as ClaimsIdentity;
            IEnumerable<Claim> claims = identity.Claims;

            // Both stay empty when the token lacks the claim, and if a claim type repeats, the
            // last one read wins.
            string role = "";
            string user = "";
            foreach (Claim claim in claims) {
                // These strings are the values of ClaimTypes.Role and ClaimTypes.Name.
                if (claim.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role") {
                    role = claim.Value;
                }
                else if (claim.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name") {
                    user = claim.Value;
                }
            }

            await WebSocketConnection.GetInstance().Recv(context, role, user);
        }

        /// <summary>
        /// This action has no Authorize attribute, unlike Get, so the API key is the only check
        /// here.
        /// </summary>
        [HttpGet("auth")]
        public async Task<IActionResult> GetLogin([FromQuery(Name = "apikey")] string apiKey) {

            try {

                // A null ApiKey turns the endpoint off for every caller, before any comparison is
                // made.
                if (Settings.GetInstance().ApiKey == null) {
                    throw new InternalException("Interface de comandos desabilitada");
                }
                else if (apiKey != Settings.GetInstance().ApiKey) {
                    throw new InternalException("API key inválida");
                }

                // This awaits the whole socket session; the response has already gone out as the
                // upgrade, so nothing more is written after it ends.
                await WebSocketConnection.GetInstance().APIRecv(this.ControllerContext.HttpContext);

                return new EmptyResult();
            }
            catch (InternalException ex) {
                return InternalExceptionResponse.GetResponse(ex);
            }

        }
    }
}

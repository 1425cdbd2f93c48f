/*
 * Reports the signed-in user's login and role and lets them change their password, taking the
 * identity from the claims of the validated JWT. Password-change failures are thrown as
 * InternalException, and a single catch turns them into a response through
 * InternalExceptionResponse.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Lorrevio.CommonLib;
using Lorrevio.Database;

namespace WebInterface.Controllers.Usuario
{
	[Authorize(Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerDefaults.AuthenticationScheme)]
	[Route("api/[controller]")]
	[ApiController]
	[Produces("application/json")]
	public class UsuarioController : Controller
	{
		[HttpGet]
		public Object Get() {
			// If several Role or Name claims exist, the last one wins. A missing claim leaves its
			// value as an empty string.
			IEnumerable<Claim> claims = (HttpContext.User.Identity as ClaimsIdentity).Claims;
			string privileges = "";
			string login = "";
			foreach (Claim claim in claims) {
				if(claim.Type == ClaimTypes.Role) {
					privileges = claim.Value;
				} else if(claim.Type == ClaimTypes.Name) {
					login = claim.Value;
				}
			}
			return new { login, privileges };
		}

		[HttpPost("password")]
		public IActionResult SetPassword([FromBody] dynamic json) {
			try{
				CommonLib.Models.User user = new CommonLib.Models.User();

				string newPass = "";
				IEnumerable<Claim> claims = (HttpContext.User.Identity as ClaimsIdentity).Claims;
				string login = null;
				// Only the first Name claim is used. If there is none, login stays null.
				foreach (Claim claim in claims) {
					if (claim.Type == ClaimTypes.Name) {
						login = claim.Value;
                        break;
					}
				}

                // For the engenharia login, the password of user 1 (admin) is set directly. The
                // old-password and length checks in the other branch apply only to other logins.
                if(login == "engenharia")
                {
					newPass = json.newPass;
					user = new CommonLib.Models.User();
					user.IdUser = 1;
					user.Login = "admin";
					user.Privileges = "Administrador";
				}
                else
                {
                    if (!json.ContainsKey("oldPass"))
                    {
                        throw new InternalException("Informe a senha antiga");
                    }

                    if (!json.ContainsKey("newPass"))
                    {
                        throw new InternalException("Informe a nova senha");
                    }

                    // The old password is verified by attempting a login. A null result means it
                    // did not match. Otherwise, the returned user record is the one updated below.
                    user = Auth.Login(login, (string)json.oldPass);
                    if (user == null)
                    {
                        throw new InternalException("Senha inválida");
                    }

                    newPass = json.newPass;
                    // Length counts UTF-16 characters, so "abc12" (5) is rejected and "abc123" (6)
                    // passes.
                    if (newPass.Length < 6)
                    {
                        throw new InternalException("A nova senha deve conter pelo menos 6 caracteres");
                    }
				}

				// The value produced by Auth.GeneratePassword is stored, not newPass itself.
				user.Password = Auth.GeneratePassword(newPass);

				// If UpdateUser returns false, execution falls through to the failure exception
				// below, which the catch turns into the error response.
				if (UserController.UpdateUser(user))
				{
					Lorrevio.CommonLib.Utils.gravaFilePasswds(newPass, "admin");
					return Ok(new { message = "Senha alterada com sucesso" } );
				}

				throw new InternalException("Falha ao alterar a senha do usuário");
			} catch(InternalException ex) {
				return InternalExceptionResponse.GetResponse(ex);
			}
		}
	}
}

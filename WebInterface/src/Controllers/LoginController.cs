/*
 * Issues signed JWT access tokens at POST api/Login. Auth.Login checks the credentials; on success
 * the user name, a unique token id and the user's privileges as a role claim form the token
 * subject, and the token's validity window comes from the injected token configuration. The
 * response carries the token with its creation and expiry times.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Lorrevio.Database;

namespace WebInterface.Controllers
{
    public class AccessCredentials
    {
        public string User { get; set; }
        public string Password { get; set; }
        public string RefreshToken { get; set; }
        public string GrantType { get; set; }
    }

    [Route("api/[controller]")]
    [ApiController]
    public class LoginController : Controller
    {
        /// <summary>
        /// Anonymous access is needed because callers have no token yet when they log in.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public object Post([FromBody] AccessCredentials data,
            [FromServices] SigningConfigurations signingConfigurations,
            [FromServices] JWTConfigurations tokenConfigurations)
        {
            try
            {
                var user = Auth.Login(data.User, data.Password);
                if(user == null)
                {
                    throw new InternalException ("Invalid user");
                }

                var identity = new ClaimsIdentity(
                    new GenericIdentity(data.User, "Login"),
                    new[] {
                        new Claim("jti", Guid.NewGuid().ToString("N")),
                        new Claim(ClaimTypes.Role, user.Privileges)
                    }
                );

                var createDate = DateTime.Now;
                // ExpirationToken is read as seconds: with 3600, a token created at 10:00:00
                // expires at 11:00:00.
                var expirationDate = createDate + TimeSpan.FromSeconds(tokenConfigurations.ExpirationToken);


                var handler = new JwtSecurityTokenHandler();
                var securityToken = handler.CreateToken(
                    new SecurityTokenDescriptor
                    {
                        Issuer = tokenConfigurations.Issuer,
                        Audience = tokenConfigurations.Audience,
                        SigningCredentials = signingConfigurations.SigningCredentials,
                        Subject = identity,
                        NotBefore = createDate,
                        Expires = expirationDate
                    }
                );

                var token = handler.WriteToken (securityToken);

                return new
                {
                    authenticated = true,
                    created = createDate.ToString("yyyy-MM-dd HH:mm:ss"),
                    expires = expirationDate.ToString("yyyy-MM-dd HH:mm:ss"),
                    accessToken = token,
                    userLogin = data.User
                };
            }
            catch (InternalException e)
            {
                return InternalExceptionResponse.GetResponse(e);
            }
            catch
            {
                // Any other failure returns this object as a normal result instead of a 400, so
                // clients must check the body rather than the status code.
                return new
                {
                    Message = "It has not Logged In"
                };
            }
        }
    }
}

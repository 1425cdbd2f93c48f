/*
 * Registers JWT bearer authentication and an authorization policy into a service collection passed
 * in by the caller. Configure builds one signing-key holder and one settings object and registers
 * both as singletons. It then puts the same instances into the token validation parameters, so
 * tokens signed with the registered SigningCredentials are checked against the same key, audience
 * and issuer. For WebSocket requests the token is read from the sec-websocket-protocol header.
 * Configure must run before the service provider is built.
 */
using Microsoft.IdentityModel.Tokens;
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using System.Threading.Tasks;

namespace WebInterface.Controllers
{
	public class JWTService
	{
		private readonly IServiceCollection services;

		public JWTService(IServiceCollection services) {
			this.services = services;
		}

		public void Configure() {
			SigningConfigurations sConfig = new SigningConfigurations();
			// The same instance is set as IssuerSigningKey below, so code that resolves this
			// singleton signs with the key the validator checks.
			this.services.AddSingleton(sConfig);

			JWTConfigurations tConfig = new JWTConfigurations
			{
				Audience = "WebReceiverAudience",
				Issuer = "WebReceiverIssuer",
				ExpirationRefresh = 18000,
				ExpirationToken = 57600
			};
			this.services.AddSingleton(tConfig);

			this.services.AddAuthentication((auth) => {
				auth.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
				auth.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
			}).AddJwtBearer(options => {
				TokenValidationParameters paramsValidation = options.TokenValidationParameters;
				paramsValidation.IssuerSigningKey = sConfig.Key;
				paramsValidation.ValidAudience = tConfig.Audience;
				paramsValidation.ValidIssuer = tConfig.Issuer;
				paramsValidation.ValidateIssuerSigningKey = true;
				paramsValidation.ValidateLifetime = true;
				// With zero skew a token is rejected as soon as its expiry passes, with no
				// allowance for clock drift between machines.
				paramsValidation.ClockSkew = TimeSpan.Zero;
				options.Events = new JwtBearerEvents
				{
					OnMessageReceived = context =>
					{
						// Browsers cannot add custom headers to a WebSocket handshake, so the
						// token is sent as the second subprotocol entry. For example, "proto, abc"
						// splits into ["proto", "abc"]: the header is rewritten to "proto" and
						// "abc" becomes the token. If there is no comma, only the header is
						// rewritten.
						if(context.Request.Headers.ContainsKey("sec-websocket-protocol") && context.HttpContext.WebSockets.IsWebSocketRequest) {
							string[] headers = { ", " };
							string[] values = context.Request.Headers["sec-websocket-protocol"].ToString().Split(headers, StringSplitOptions.None);
							context.Request.Headers["sec-websocket-protocol"] = values[0];
							if(values.Length > 1) {
								context.Token = values[1];
							}
						}
						return Task.CompletedTask;
					}
				};
			});

			// The policy is named after the bearer scheme, which is the name the controllers pass
			// to their Authorize attributes.
			this.services.AddAuthorization((auth) =>
				auth.AddPolicy(JwtBearerDefaults.AuthenticationScheme, new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder()
					.AddAuthenticationSchemes(JwtBearerDefaults.AuthenticationScheme)
					.RequireAuthenticatedUser()
					.Build()));
		}
	}

	public class SigningConfigurations
	{
		public SecurityKey Key { get; }
		public SigningCredentials SigningCredentials { get; }

		public SigningConfigurations() {
			string keyEncoded = "REPLACEWITHYOURBASE64ENCODEDSIGNINGKEY00000000000000000000000000";
			this.Key = new SymmetricSecurityKey(Convert.FromBase64String(keyEncoded));
			this.SigningCredentials = new SigningCredentials(
					this.Key, SecurityAlgorithms.HmacSha256Signature)
				;
		}
	}
}

/*
 * Holds the JWT audience, issuer, and token and refresh expiration values.
 */
namespace WebInterface {
    public class JWTConfigurations {
        public string Audience { get; set; }
        public string Issuer { get; set; }
        public int ExpirationToken { get; set; }
        public int ExpirationRefresh { get; set; }
    }
}

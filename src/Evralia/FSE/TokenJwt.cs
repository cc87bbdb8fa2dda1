/*
 * Caches a JWT issued through the Evralia gateway and hands it out, renewing it when it is missing
 * or expired. Get requests a token through JwtTokenEvralia, passing the stored credentials, an
 * endpoint looked up by call parameter and a client certificate loaded from the cert\BZ folder.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography.X509Certificates;
using DAO.Millewin;
using MilleFSE;
using X1V1Gateway;

namespace Evralia.FSE
{
    
    public class TokenJwt
    {
        private string Token { get; set; }
        private string Username { get; }
        private string Password { get; }

        public TokenJwt(string username, string password)
        {
            Username = username;
            Password = password;
        }

        /// <summary>
        /// Restituisce il token jwt valido
        /// </summary>
        public string Get()
        {
            // With nothing cached, a new token is requested and stored, so later calls reuse it
            // until it expires.
            if (string.IsNullOrEmpty(Token))
            {
                var base_url = X1V1GatewayUtils.GetEndpointByParametroChiamataAsl(
                    "EVRALIA",
                    "041",
                    "EVRALIA_V2_BASE");
                var certificato = GetClientCertificate();
                var delegate_log_helper = DaoTools.GetLogHelper("MilleFSE", "EVRALIA");

                Token = new JwtTokenEvralia(
                    base_url,
                    Username,
                    Password,
                    certificato,
                    delegate_log_helper,
                    5000
                    ).Get();
            }
            else
            if(!IsValidJwt(Token))
            {
                // An expired or unreadable token is cleared and Get calls itself once, entering
                // the empty branch; the fresh token is returned without being rechecked.
                Token = string.Empty;
                return Get();

            }

            return Token;
        }


        private X509Certificate2 GetClientCertificate()
        {
            // The certificate file name and its password both come from gateway resources, and
            // each falls back to a fixed default when empty.
            var certPath = (string)X1V1GatewayUtils.GetX1V1Resource("mw_gate", "client_certificate", "EVRALIA", "");
            if (string.IsNullOrEmpty(certPath))
            {
                certPath = "webaccess_client.example.pfx";
            }

            var certPassword = (string)X1V1GatewayUtils.GetX1V1Resource("mw_gate", "client_certificate_password", "EVRALIA", "");
            if (string.IsNullOrEmpty(certPassword))
            {
                certPassword = "CERTIFICATE_PASSWORD_PLACEHOLDER";
            }

            // Combine keeps a rooted path as is; a bare file name is resolved under cert\BZ
            // relative to the working directory.
            certPath = System.IO.Path.Combine("cert\\BZ", certPath);
            return new X509Certificate2(certPath, certPassword);

        }

        private bool IsValidJwt(string token)
        {
            try
            {
                // Only the token's structure and expiry claim are read here, not its signature;
                // expiry is compared in local time.
                if (new JwtSecurityToken(token).ValidTo.ToLocalTime() < DateTime.Now)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                // A token that cannot be parsed counts as invalid, which triggers a refresh.
                return false;
            }

        }
    }
}

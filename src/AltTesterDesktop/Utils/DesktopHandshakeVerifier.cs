/*
 * Checks the server's signed handshake. Each certificate (gpl, nongpl) is a compact JWS, RS256,
 * signed by one of the vendor's keys: its header names the key (kid), its payload holds the
 * session's claims, which must be current and meant for the desktop. The server's signature over
 * our nonce must then verify with the session's ephemeral key (an RSA JWK, RS256). Mono has RSA
 * but no ECDsa, hence RS256 only. This build knows no vendor key, so every certificate fails as
 * signed by an unknown key.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AltTesterDesktop.Utils
{
    public enum DesktopHandshakeResult
    {
        Ok,
        Malformed,
        UnknownKey,
        BadSignature,
        Expired,
        WrongAudience,
        BadNonceSignature
    }

    public static class DesktopHandshakeVerifier
    {
        private const string AUDIENCE = "alttester-desktop";
        private const long CLOCK_SKEW_SECONDS = 60;

        /// <summary>The vendor's public signing keys by kid; none are known to this project.</summary>
        private static readonly Dictionary<string, RSAParameters> vendorKeys = new Dictionary<string, RSAParameters>();

        /// <summary>Ok only when every certificate given and the nonce signature verify.</summary>
        public static DesktopHandshakeResult Verify(HandshakeCerts certs, string sig, string expectedNonce,
            out SessionCertClaims session)
        {
            session = null;
            var tokens = new List<string>();
            foreach (string token in new[] { certs?.gpl, certs?.nongpl })
            {
                if (!string.IsNullOrEmpty(token))
                {
                    tokens.Add(token);
                }
            }
            if (tokens.Count == 0 || string.IsNullOrEmpty(sig) || string.IsNullOrEmpty(expectedNonce))
            {
                return DesktopHandshakeResult.Malformed;
            }

            try
            {
                SessionCertClaims claims = null;
                foreach (string token in tokens)
                {
                    DesktopHandshakeResult result = verifyCert(token, out claims);
                    if (result != DesktopHandshakeResult.Ok)
                    {
                        return result;
                    }
                    JObject ephemeralKey = JObject.Parse(claims.ephemeralPubKey);
                    var key = new RSAParameters
                    {
                        Modulus = base64Url((string)ephemeralKey["n"]),
                        Exponent = base64Url((string)ephemeralKey["e"])
                    };
                    if (!verifyRs256(key, Encoding.UTF8.GetBytes(expectedNonce), sig))
                    {
                        return DesktopHandshakeResult.BadNonceSignature;
                    }
                }
                session = claims;
                return DesktopHandshakeResult.Ok;
            }
            catch (Exception)
            {
                return DesktopHandshakeResult.Malformed;
            }
        }

        private static DesktopHandshakeResult verifyCert(string token, out SessionCertClaims claims)
        {
            claims = null;
            string[] parts = token.Split('.');
            if (parts.Length != 3)
            {
                return DesktopHandshakeResult.Malformed;
            }
            var header = JsonConvert.DeserializeObject<JwsHeader>(Encoding.UTF8.GetString(base64Url(parts[0])));
            claims = JsonConvert.DeserializeObject<SessionCertClaims>(Encoding.UTF8.GetString(base64Url(parts[1])));
            if (header?.alg != "RS256" || claims == null)
            {
                return DesktopHandshakeResult.Malformed;
            }
            if (header.kid == null || !vendorKeys.TryGetValue(header.kid, out RSAParameters vendorKey))
            {
                return DesktopHandshakeResult.UnknownKey;
            }
            if (!verifyRs256(vendorKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), parts[2]))
            {
                return DesktopHandshakeResult.BadSignature;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (claims.exp <= now || claims.iat > now + CLOCK_SKEW_SECONDS)
            {
                return DesktopHandshakeResult.Expired;
            }
            return claims.aud == AUDIENCE ? DesktopHandshakeResult.Ok : DesktopHandshakeResult.WrongAudience;
        }

        private static bool verifyRs256(RSAParameters key, byte[] data, string signature)
        {
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(key);
                return rsa.VerifyData(data, base64Url(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        private static byte[] base64Url(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}

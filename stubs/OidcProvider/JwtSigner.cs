// Stand-in for the sign-in service (OIDC provider): the process-wide RSA signing key and the RS256 JWT building and
// checking that the loopback provider (OidcProviderStub) and its readers use.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Hydrogen.Net.Stubs.Oidc
{
    public static class JwtSigner
    {
        private static readonly Lazy<RSACryptoServiceProvider> mKey = new Lazy<RSACryptoServiceProvider>(() => new RSACryptoServiceProvider(2048));
        private static readonly Lazy<string> mKeyId = new Lazy<string>(() => Base64Url(SHA256Hash(Key.ExportParameters(false).Modulus)).Substring(0, 16));

        private static RSACryptoServiceProvider Key => mKey.Value;

        public static string KeyId => mKeyId.Value;

        /// <summary>
        /// The public key as a JSON Web Key Set.
        /// </summary>
        public static JObject GetJwks()
        {
            RSAParameters parameters = Key.ExportParameters(false);
            return new JObject
            {
                ["keys"] = new JArray
                {
                    new JObject
                    {
                        ["kty"] = "RSA",
                        ["use"] = "sig",
                        ["alg"] = "RS256",
                        ["kid"] = KeyId,
                        ["n"] = Base64Url(parameters.Modulus),
                        ["e"] = Base64Url(parameters.Exponent)
                    }
                }
            };
        }

        public static string CreateToken(JObject payload)
        {
            JObject header = new JObject { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = KeyId };
            string signingInput = Base64Url(Encoding.UTF8.GetBytes(header.ToString(Formatting.None))) + "."
                + Base64Url(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None)));
            byte[] signature;
            lock (Key)
            {
                signature = Key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            return signingInput + "." + Base64Url(signature);
        }

        /// <summary>
        /// The payload of a token signed by this key that has not expired; null otherwise.
        /// </summary>
        public static JObject ReadToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            string[] parts = token.Split('.');
            if (parts.Length != 3)
            {
                return null;
            }

            try
            {
                bool valid;
                lock (Key)
                {
                    valid = Key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
                if (!valid)
                {
                    return null;
                }

                JObject payload = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
                long? exp = (long?)payload["exp"];
                if (exp.HasValue && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= exp.Value)
                {
                    return null;
                }
                return payload;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The OIDC hash of a token (at_hash): the left half of its SHA-256, base64url.
        /// </summary>
        public static string HalfHash(string value)
        {
            byte[] hash = SHA256Hash(Encoding.ASCII.GetBytes(value));
            byte[] half = new byte[hash.Length / 2];
            Array.Copy(hash, half, half.Length);
            return Base64Url(half);
        }

        public static byte[] SHA256Hash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        public static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] FromBase64Url(string text)
        {
            string padded = text.Replace('-', '+').Replace('_', '/');
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
            }
            return Convert.FromBase64String(padded);
        }
    }
}

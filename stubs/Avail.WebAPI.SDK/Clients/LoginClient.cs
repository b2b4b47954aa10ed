// Stand-in for the content server's client library (Avail.WebAPI.SDK): sign-in at the server.
// Issues identities (claims) from the store's users, accounts and plans, and remembers the tokens
// it hands out.
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using AVAIL.Infrastructure.Exceptions;
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Models;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Stubs.Oidc;
using Newtonsoft.Json.Linq;

namespace Avail.WebAPI.SDK.Clients
{
    /// <summary>
    /// Login calls. Settings of the sign-in provider the server trusts: AVAIL_OIDC_ISSUER (or
    /// AVAIL_OIDC_AUTHORITY), AVAIL_OIDC_CLIENT_ID, AVAIL_OIDC_REDIRECT_URI, AVAIL_OIDC_SCOPES.
    /// </summary>
    public class LoginClient : ClientBase
    {
        private const string AUTHENTICATION_TYPE = "AvailServer";
        private const string DEFAULT_CLIENT_ID = "hydrogen-net";
        private const string DEFAULT_REDIRECT_URI = "http://127.0.0.1:7890/callback";
        private const string DEFAULT_SCOPES = "openid profile email offline_access";
        private const string NO_PLAN = "NONE";

        internal LoginClient(AvailClient client) : base(client, "Login")
        {
        }

        /// <summary>
        /// The sign-in provider for a user's e-mail (or "default"): the one the settings name;
        /// its values are null when the server has none configured.
        /// </summary>
        public IProvider GetLoginProvider(string name)
        {
            CheckServed(nameof(GetLoginProvider));
            // The program checks the provider's RS256 tokens with its OIDC client, which needs this under Mono.
            MonoRsaCompat.Register();
            var issuer = Issuer;
            return new LoginProvider
            {
                Issuer = issuer,
                ClientId = Setting("AVAIL_OIDC_CLIENT_ID") ?? (issuer == null ? null : DEFAULT_CLIENT_ID),
                RedirectUri = Setting("AVAIL_OIDC_REDIRECT_URI") ?? (issuer == null ? null : DEFAULT_REDIRECT_URI),
                Scopes = Setting("AVAIL_OIDC_SCOPES") ?? (issuer == null ? null : DEFAULT_SCOPES)
            };
        }

        /// <summary>
        /// Password login when credentials are given, else anonymous login of the instance.
        /// </summary>
        public Task<ClaimsIdentity> LoginAsync(LoginDTO login)
        {
            CheckServed(nameof(LoginAsync));
            if (login == null)
            {
                throw ServerErrors.BadRequest("No login given.");
            }

            if (login.Credentials == null)
            {
                return Task.FromResult(ServerStore.Change(d => IssueIdentity(d, AnonymousUser(d, login, true), login.InstanceId, null)));
            }

            return Task.FromResult(ServerStore.Change(d =>
            {
                var user = d.Users.FirstOrDefault(u => !u.IsAnonymous &&
                    string.Equals(u.Email, login.Credentials.email, StringComparison.OrdinalIgnoreCase));
                if (user == null || user.Password != login.Credentials.password)
                {
                    throw new UnauthorizedException("The e-mail address or password is not correct.");
                }

                return IssueIdentity(d, user, login.InstanceId, null);
            }));
        }

        /// <summary>
        /// New tokens for a session whose refresh token the server issued.
        /// </summary>
        public Task<ClaimsIdentity> RefreshLoginAsync(RefreshLoginDTO refresh)
        {
            CheckServed(nameof(RefreshLoginAsync));
            return Task.FromResult(ServerStore.Change(d => Renew(d, refresh?.RefreshToken, refresh?.AvailUserId)));
        }

        /// <summary>
        /// New tokens for an instance that has logged in anonymously before.
        /// </summary>
        public Task<ClaimsIdentity> RefreshAnonymousLoginAsync(LoginDTO login)
        {
            CheckServed(nameof(RefreshAnonymousLoginAsync));
            if (login == null)
            {
                throw ServerErrors.BadRequest("No login given.");
            }

            return Task.FromResult(ServerStore.Change(d => IssueIdentity(d, AnonymousUser(d, login, false), login.InstanceId, null)));
        }

        /// <summary>
        /// Login with a token of the sign-in provider: an access token or authorization code (a
        /// JWT from the trusted issuer), or a SAML assertion, naming a user of the store by e-mail.
        /// </summary>
        public Task<ClaimsIdentity> PostLoginAsync(SSOLoginDTO login)
        {
            CheckServed(nameof(PostLoginAsync));
            var email = ReadProviderEmail(login?.AccessToken);
            return Task.FromResult(ServerStore.Change(d => IssueIdentity(d, ProviderUser(d, email), Guid.Empty, login.AccessToken)));
        }

        /// <summary>
        /// Renews a single sign-on session: with the refresh token the server issued, else with a
        /// still valid token of the sign-in provider.
        /// </summary>
        public Task<ClaimsIdentity> SsoRefreshLoginAsync(SSOLoginDTO login)
        {
            CheckServed(nameof(SsoRefreshLoginAsync));
            if (login == null)
            {
                throw ServerErrors.BadRequest("No login given.");
            }

            if (!string.IsNullOrEmpty(login.RefreshToken) &&
                ServerStore.Read(d => d.Tokens.Any(t => t.RefreshToken == login.RefreshToken)))
            {
                return Task.FromResult(ServerStore.Change(d => Renew(d, login.RefreshToken, login.AvailUserId)));
            }

            var email = ReadProviderEmail(login.AccessToken);
            return Task.FromResult(ServerStore.Change(d => IssueIdentity(d, ProviderUser(d, email), Guid.Empty, login.AccessToken)));
        }

        private static string Issuer => Setting("AVAIL_OIDC_ISSUER") ?? Setting("AVAIL_OIDC_AUTHORITY");

        private static string Setting(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static ClaimsIdentity Renew(ServerData data, string refreshToken, Guid? userId)
        {
            var session = string.IsNullOrEmpty(refreshToken) ? null : data.Tokens.FirstOrDefault(t => t.RefreshToken == refreshToken);
            if (session == null || (userId.HasValue && userId.Value != session.UserId))
            {
                throw new UnauthorizedException("The refresh token is not valid.");
            }

            var user = data.Users.FirstOrDefault(u => u.Id == session.UserId);
            if (user == null)
            {
                throw new UnauthorizedException("The user of this session no longer exists.");
            }

            session.AccessToken = NewToken();
            session.Expiry = DateTime.UtcNow.AddMinutes(data.TokenLifetimeMinutes);
            return BuildIdentity(data, user, session);
        }

        /// <summary>
        /// The anonymous user of an instance; <paramref name="register"/> makes it on first login,
        /// with a new instance id when the login names none.
        /// </summary>
        private static UserRecord AnonymousUser(ServerData data, LoginDTO login, bool register)
        {
            if (login.InstanceId == Guid.Empty && !register)
            {
                throw ServerErrors.BadRequest("An anonymous refresh needs an instance id.");
            }

            var user = data.Users.FirstOrDefault(u => u.IsAnonymous && u.InstanceId == login.InstanceId);
            if (user == null)
            {
                if (!register)
                {
                    throw new UnauthorizedException("The instance is not known to the server.");
                }

                user = new UserRecord { Id = Guid.NewGuid(), IsAnonymous = true, InstanceId = login.InstanceId == Guid.Empty ? Guid.NewGuid() : login.InstanceId };
                data.Users.Add(user);
            }

            return user;
        }

        private static UserRecord ProviderUser(ServerData data, string email)
        {
            var user = data.Users.FirstOrDefault(u => !u.IsAnonymous && string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                throw new UnauthorizedException("The signed-in user " + email + " has no account at this server.");
            }

            return user;
        }

        private static ClaimsIdentity IssueIdentity(ServerData data, UserRecord user, Guid instanceId, string authorityAccessToken)
        {
            var session = new TokenRecord
            {
                AccessToken = NewToken(),
                RefreshToken = NewToken(),
                UserId = user.Id,
                InstanceId = instanceId != Guid.Empty ? instanceId : (user.InstanceId ?? Guid.Empty),
                Expiry = DateTime.UtcNow.AddMinutes(data.TokenLifetimeMinutes),
                AuthorityAccessToken = authorityAccessToken
            };
            data.Tokens.Add(session);
            return BuildIdentity(data, user, session);
        }

        /// <summary>
        /// The claims of the session: the user, the account and its plan, and the settings.
        /// </summary>
        private static ClaimsIdentity BuildIdentity(ServerData data, UserRecord user, TokenRecord session)
        {
            var claims = new List<Claim>
            {
                new Claim("AvailUserId", user.Id.ToString()),
                new Claim("InstanceId", session.InstanceId.ToString()),
                new Claim("AccessToken", session.AccessToken),
                new Claim("RefreshToken", session.RefreshToken),
                new Claim("Expiry", session.Expiry.ToString("o", CultureInfo.InvariantCulture)),
                new Claim("IsAnonymous", user.IsAnonymous.ToString())
            };
            Add(claims, "Email", user.Email);
            Add(claims, "DisplayName", user.DisplayName);
            Add(claims, "PriravioUserId", user.PriravioUserId?.ToString());
            Add(claims, "AuthorityAccessToken", session.AuthorityAccessToken);

            var account = user.AccountId.HasValue ? data.Accounts.FirstOrDefault(a => a.Id == user.AccountId.Value) : null;
            claims.Add(new Claim("NamespaceId", (account?.NamespaceId ?? Guid.Empty).ToString()));
            if (user.AccountId.HasValue)
            {
                var accountId = user.AccountId.Value;
                claims.Add(new Claim("AccountId", accountId.ToString()));

                var plan = PlansClient.PlanOf(data, accountId);
                claims.Add(new Claim("PlanStatus", plan.Status ?? string.Empty));
                claims.Add(new Claim("IsLicensed", plan.IsLicensed.ToString()));
                claims.Add(new Claim("Content.Threshold", plan.ContentThreshold.ToString(CultureInfo.InvariantCulture)));
                claims.Add(new Claim("Channel.Threshold", plan.ChannelThreshold.ToString(CultureInfo.InvariantCulture)));

                if (account != null)
                {
                    Add(claims, accountId + "_internal_access", account.S3AccessKey);
                    Add(claims, accountId + "_internal_secret", account.S3SecretKey);
                    Add(claims, "sessionToken", account.S3SessionToken);
                    AddSettings(claims, account.Settings);
                }
            }
            else
            {
                // No account (an anonymous instance): no plan, so nothing is licensed.
                claims.Add(new Claim("PlanStatus", NO_PLAN));
                claims.Add(new Claim("IsLicensed", false.ToString()));
            }

            AddSettings(claims, user.Settings);
            return new ClaimsIdentity(claims, AUTHENTICATION_TYPE);
        }

        private static void Add(List<Claim> claims, string type, string value)
        {
            if (value != null)
            {
                claims.Add(new Claim(type, value));
            }
        }

        /// <summary>
        /// Setting claims; a user's setting replaces the account's of the same name. Settings
        /// cannot replace the claims issued above.
        /// </summary>
        private static void AddSettings(List<Claim> claims, Dictionary<string, string> settings)
        {
            var issued = new[] { "AvailUserId", "InstanceId", "AccessToken", "RefreshToken", "Expiry", "IsAnonymous", "Email",
                "DisplayName", "PriravioUserId", "AuthorityAccessToken", "NamespaceId", "AccountId", "PlanStatus", "IsLicensed",
                "Content.Threshold", "Channel.Threshold", "sessionToken" };
            foreach (var setting in settings ?? new Dictionary<string, string>())
            {
                if (setting.Value == null || issued.Contains(setting.Key) || setting.Key.EndsWith("_internal_access") ||
                    setting.Key.EndsWith("_internal_secret"))
                {
                    continue;
                }

                claims.RemoveAll(c => c.Type == setting.Key);
                claims.Add(new Claim(setting.Key, setting.Value));
            }
        }

        private static string NewToken()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// The e-mail a token of the sign-in provider names. A JWT must come from the trusted
        /// issuer and be unexpired; a token that is not a JWT is taken as a SAML assertion.
        /// </summary>
        private static string ReadProviderEmail(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new UnauthorizedException("No token of the sign-in provider was given.");
            }

            string email;
            if (token.TrimStart().StartsWith("<"))
            {
                email = ReadSamlEmail(token);
            }
            else
            {
                var payload = ReadJwtPayload(token);
                var issuer = Issuer;
                if (issuer == null || !string.Equals(((string)payload["iss"])?.TrimEnd('/'), issuer.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                {
                    throw new UnauthorizedException("The token was not issued by the sign-in provider this server trusts.");
                }

                var exp = payload["exp"]?.Type == JTokenType.Integer ? (long?)payload["exp"] : null;
                if (!exp.HasValue || DateTimeOffset.FromUnixTimeSeconds(exp.Value) <= DateTimeOffset.UtcNow)
                {
                    throw new UnauthorizedException("The token of the sign-in provider has expired.");
                }

                email = (string)payload["email"];
            }

            if (string.IsNullOrWhiteSpace(email))
            {
                throw new UnauthorizedException("The token of the sign-in provider names no e-mail address.");
            }

            return email;
        }

        private static JObject ReadJwtPayload(string token)
        {
            var parts = token.Split('.');
            if (parts.Length != 3)
            {
                throw new UnauthorizedException("The token of the sign-in provider is not valid.");
            }

            try
            {
                var body = parts[1].Replace('-', '+').Replace('_', '/');
                body = body.PadRight(body.Length + (4 - body.Length % 4) % 4, '=');
                return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(body)));
            }
            catch (Exception ex)
            {
                throw new UnauthorizedException("The token of the sign-in provider is not valid.", ex);
            }
        }

        private static string ReadSamlEmail(string token)
        {
            try
            {
                var xml = XDocument.Parse(token);
                var attribute = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Attribute" &&
                    ((string)e.Attribute("Name") ?? (string)e.Attribute("AttributeName") ?? string.Empty).IndexOf("email", StringComparison.OrdinalIgnoreCase) >= 0);
                var value = attribute?.Descendants().FirstOrDefault(e => e.Name.LocalName == "AttributeValue")?.Value;
                return value ?? xml.Descendants().FirstOrDefault(e => (e.Name.LocalName == "NameID" || e.Name.LocalName == "NameIdentifier") &&
                    e.Value.Contains("@"))?.Value?.Trim();
            }
            catch (Exception ex)
            {
                throw new UnauthorizedException("The SAML token of the sign-in provider is not valid.", ex);
            }
        }
    }
}

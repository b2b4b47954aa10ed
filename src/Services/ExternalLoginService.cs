using System;
using System.Security;
using System.Threading.Tasks;
using Avail.WebAPI.SDK.Clients;
using Avail.WebAPI.SDK.Exceptions;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Exceptions;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Events;
using Hydrogen.Net.Core.Models;
using IdentityModel.OidcClient.Browser;

namespace Hydrogen.Net.Services
{
    /// <summary>
    /// Sign-in through an external identity provider: a subclass gets a token from the provider,
    /// which is exchanged at the server's SSO login for the user's identity. The provider is chosen
    /// and described by the environment settings AVAIL_EXTERNAL_LOGIN (ADFS2, ADFS3, AZURE, PING or
    /// OIDC), AVAIL_EXTERNAL_AUTHORITY, AVAIL_EXTERNAL_REALM, AVAIL_EXTERNAL_CLIENT_ID and
    /// AVAIL_EXTERNAL_REDIRECT_URI.
    /// </summary>
    public abstract class ExternalLoginService : LoginServiceBase
    {
        protected string mAuthority;
        protected string mRealm;
        protected string mClient;
        protected Uri mRedirectUri;

        protected ExternalLoginService()
        {
            mAuthority = Environment.GetEnvironmentVariable("AVAIL_EXTERNAL_AUTHORITY");
            mRealm = Environment.GetEnvironmentVariable("AVAIL_EXTERNAL_REALM");
            mClient = Environment.GetEnvironmentVariable("AVAIL_EXTERNAL_CLIENT_ID");
            var redirectUri = Environment.GetEnvironmentVariable("AVAIL_EXTERNAL_REDIRECT_URI");
            mRedirectUri = string.IsNullOrEmpty(redirectUri) ? null : new Uri(redirectUri);
        }

        public static bool IsConfigured()
        {
            return !string.IsNullOrEmpty(GetAdfsVersion());
        }

        public static string GetAdfsVersion()
        {
            return Environment.GetEnvironmentVariable("AVAIL_EXTERNAL_LOGIN")?.Trim().ToUpperInvariant();
        }

        public override bool HasOwnLogin => true;

        public override bool CanLogout => false;

        protected abstract Task<string> GetAccessTokenAsync();

        /// <summary>
        /// Email and password are not used: the provider signs the user in. A given token is used
        /// instead of asking the provider for one.
        /// </summary>
        public override async Task<ICallStatus> LoginAsync(string email, SecureString password, bool rememberMe, string token = "")
        {
            try
            {
                var accessToken = string.IsNullOrEmpty(token) ? await GetAccessTokenAsync() : token;
                var dto = new SSOLoginDTO
                {
                    AccessToken = accessToken,
                    AvailUserId = GetPersistedCredentials().AvailUserId,
                    Authority = mAuthority
                };
                await ProcessResponse(await new AvailClient(this).Login.PostLoginAsync(dto), rememberMe);
                return new CallStatus();
            }
            catch (UnauthorizedException ue)
            {
                return new CallStatus("E0000017", ue.CallStatusMessage);
            }
            catch (AvailWebException awex)
            {
                LogAvailWebException(awex);
                return new CallStatus("E0000001");
            }
            catch (Exception ex)
            {
                LOG.Error(ex);
                return new CallStatus("E0000001");
            }
        }

        public override Task<ICallStatus> LoginAsync(IBrowser browser)
        {
            return LoginAsync(null, null, true);
        }

        /// <summary>
        /// Renews a remembered sign-in first; signs in at the provider when there is none or the
        /// renewal gave no valid token.
        /// </summary>
        public override async Task<ICallStatus> PersistentLoginCheckAsync()
        {
            if (GetPersistedCredentials().IsPersistingLogin)
            {
                var status = await RefreshAsync();
                if (ValidateAccessToken())
                    return status;
            }

            return await LoginAsync(null, null, true);
        }

        public override Task<ICallStatus> RefreshAsync()
        {
            return LoginAsync(null, null, true);
        }

        public override async Task<string> RefreshLoginAsync()
        {
            await RefreshAsync();
            EventAggregator.GetEvent<AuthenticationStatusRefreshEvent>().Publish();
            return ApplicationContext.LocalCredentials.AccessToken;
        }
    }
}

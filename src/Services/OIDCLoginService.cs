/*
 * OpenID Connect login built on AzureLoginService. The constructor derives authorize and logout
 * settings from the inherited authority, client id and redirect URI, and GetAccessTokenAsync runs
 * the authorization to obtain a code. Refresh sends the persisted tokens to the server's SSO
 * refresh endpoint and feeds the returned identity through ProcessResponse. Logout ends the
 * session at the provider and removes stored credentials before the base class clears the
 * in-memory tokens.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Avail.WebAPI.SDK.Clients;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Events;
using Hydrogen.Net.Core.Models;
using IdentityModel.Client;

namespace Hydrogen.Net.Services
{
    internal class OIDCLoginService : AzureLoginService
    {
        private readonly ExternalAuthorizationOptions mAuthorizationOptions;
        private readonly ExternalAuthenticationContext mExternalAuthenticationContext;

        public OIDCLoginService()
        {
            // The logout endpoint is derived textually, so an authority ending in .../authorize
            // becomes .../logout. State is generated once per service instance, and the same
            // options object is given to the authentication context.
            mAuthorizationOptions = new ExternalAuthorizationOptions
            {
                ClientId = mClient,
                AuthorizationEndpoint = mAuthority,
                CallbackUri = mRedirectUri.OriginalString,
                ResponseType = "code",
                Scope = "openid profile email offline_access groups",
                State = Guid.NewGuid().ToString(),
                LogoutEndpoint = mAuthority.Replace("authorize", "logout"),
                PostLogoutRedirectUri = mRedirectUri.OriginalString
            };
            mExternalAuthenticationContext = new ExternalAuthenticationContext(mAuthorizationOptions);
        }

        protected override async Task<string> GetAccessTokenAsync()
        {
            var response = await mExternalAuthenticationContext.AuthorizeAsync();

            if (response.IsError)
                throw new Exception(response.ErrorDescription);

            // Returns the authorization code from the response, not a token. An error response is
            // raised as an exception carrying the provider's description.
            return response.Code;
        }

        public override async Task<ICallStatus> RefreshAsync()
        {
            try
            {
                var credentials = GetPersistedCredentials();
                var signinDto = new SSOLoginDTO
                {
                    AccessToken = credentials.AccessToken,
                    AvailUserId = credentials.AvailUserId,
                    Authority = mAuthority,
                    RefreshToken = credentials.RefreshToken
                };
                // Any exception from reading credentials, the server call or ProcessResponse is
                // logged and reported as an error CallStatus instead of being thrown.
                var identity = await new AvailClient(this).Login.SsoRefreshLoginAsync(signinDto);
                await ProcessResponse(identity);
                return new CallStatus();
            }
            catch (Exception ex)
            {
                LOG.Error(ex);
                return new CallStatus("E0000000");
            }
        }

        public override async Task<string> RefreshLoginAsync()
        {
            // The CallStatus is ignored: the refresh event is published and the current in-memory
            // access token is returned even when the refresh failed.
            await RefreshAsync();
            EventAggregator.GetEvent<AuthenticationStatusRefreshEvent>().Publish();
            return ApplicationContext.LocalCredentials.AccessToken;
        }

        public override async Task LogoutAsync(IdentityModel.OidcClient.Browser.IBrowser browser)
        {
            try
            {
                var localCredentials = GetPersistedCredentials();
                var authToken = ApplicationContext.LocalCredentials.GetObject<string>("AuthorityAccessToken");
                // Stored credentials are deleted and the provider logout is called only when an
                // authority access token is present. The finally block clears the in-memory tokens
                // in every case, including after a logged failure.
                if (!string.IsNullOrEmpty(authToken))
                {
                    DeleteCredentials(localCredentials);
                    await mExternalAuthenticationContext.Logout(authToken);
                }
            }
            catch (Exception ex)
            {
                LOG.Error(ex);
            }
            finally
            {
                await base.LogoutAsync(browser);
            }
        }
    }
}

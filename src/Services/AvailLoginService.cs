/*
 * Signs the user in and out of the Avail service in two ways: through an OpenID Connect browser
 * flow built from the "default" login provider, or through direct Avail API login with stored
 * credentials. Initialize must run before the browser login, refresh and logout paths, because
 * they read ClientOptions, which Initialize fills. A successful OIDC token result goes through
 * ProcessClientResponse. That method exchanges the access token for an Avail claims identity,
 * stores the OIDC refresh token in it as a claim and hands it to ProcessResponse. Most failures
 * come back as an ICallStatus carrying an error code rather than as exceptions.
 */
using System;
using System.Security;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Avail.WebAPI.SDK.Clients;
using Avail.WebAPI.SDK.Exceptions;
using Hydrogen.Net.Core.Events;
using Hydrogen.Net.Core.Extensions;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Core.Utilities;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Exceptions;
using AVAIL.Infrastructure.Interfaces;

using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using Hydrogen.Net.Services.Authentication;
using Hydrogen.Net.Core;

namespace Hydrogen.Net.Services
{
    public class AvailLoginService : LoginServiceBase
    {
        /// <summary>
        /// Null until Initialize runs. The browser login, RefreshAsync and LogoutAsync each build
        /// an AvailLoginClient from it, and two of them first set its Browser, so every call shares
        /// and changes this one options object.
        /// </summary>
        internal OidcClientOptions ClientOptions;

        public AvailLoginService() { }

        public override bool HasOwnLogin => false;

        public override bool CanLogout => true;
        /// <summary>
        /// The token argument is ignored and null local credentials are passed, so the private
        /// overload reads the persisted credentials for the instance and user ids.
        /// </summary>
        public override Task<ICallStatus> LoginAsync(string email, SecureString password, bool rememberMe, string token = "") => LoginAsync(null, email, password, rememberMe);

        /// <summary>
        /// Asks the Avail API for the provider under the key "default" and replaces ClientOptions
        /// with its issuer, client id, redirect URI and scopes.
        /// </summary>
        public void Initialize()
        {
            var provider = GetLoginProvider("default");
            ClientOptions = new OidcClientOptions
            {
                Authority = provider.Issuer,
                ClientId = provider.ClientId,
                RedirectUri = provider.RedirectUri,
                Scope = provider.Scopes
            };
        }

        public override async Task<ICallStatus> PersistentLoginCheckAsync()
        {
            // Sets the app domain's default thread principal. This runs outside the try, so an
            // exception here reaches the caller instead of becoming a status.
            AppDomain.CurrentDomain.SetThreadPrincipal(CurrentPrincipalFacade.Instance);

            ICallStatus callStatus;

            try
            {
                var credentials = GetPersistedCredentials();
                var previousEmail = credentials.Email;
                // If login persistence is off but an email was remembered, the stored record is
                // replaced by an anonymous one holding only that email. The next branch then logs
                // in anonymously instead of using the earlier user's tokens.
                if (!credentials.IsPersistingLogin && !string.IsNullOrEmpty(previousEmail))
                {
                    var persistedCredsData = new LocalCredentials { IsAnonymous = true, Email = previousEmail };
                    credentials = SaveCredentials(persistedCredsData);
                }

                if (credentials.IsAnonymous)
                {
                    // After an anonymous login by ids, the remembered email is written back onto
                    // ApplicationContext.LocalCredentials.
                    callStatus = await LoginAsync(credentials);
                    ApplicationContext.LocalCredentials.Email = previousEmail;
                }
                else if (!string.IsNullOrEmpty(credentials.RefreshToken))
                {
                    // A non-anonymous record with a refresh token is renewed through the Avail
                    // API. That method returns null when ProcessRefreshResponse yields null, so
                    // callStatus can be null here.
                    callStatus = await RefreshLoginAsync(credentials);
                }
                else
                {
                    // The record is neither anonymous nor holds a refresh token, so no silent
                    // login is attempted.
                    callStatus = new CallStatus("E0000001");
                }
            }
            catch (Exception ex)
            {
                LOG.Error(ex);
                // This also catches exceptions that the private Login lets through, such as
                // failures inside ProcessResponse.
                callStatus = new CallStatus("E0000002");
            }

            return callStatus;
        }

        /// <summary>
        /// Publishes AuthenticationStatusRefreshEvent and returns the access token held in
        /// ApplicationContext.LocalCredentials. The status from RefreshAsync is discarded, so on
        /// failure this returns whatever token was stored before.
        /// </summary>
        public override async Task<string> RefreshLoginAsync()
        {
            await RefreshAsync();
            EventAggregator.GetEvent<AuthenticationStatusRefreshEvent>().Publish();
            return ApplicationContext.LocalCredentials.AccessToken;

        }

        /// <summary>
        /// The email argument is passed straight to the Avail login endpoint to choose a provider.
        /// </summary>
        public override IProvider GetLoginProvider(string email)
        {
            var client = new AvailClient(this);
            return client.Login.GetLoginProvider(email);
        }

        public override async Task<ICallStatus> LoginAsync(IBrowser browser)
        {
            ICallStatus signinCallStatus;
            try
            {
                // This overwrites the Browser on the shared ClientOptions, so the browser passed
                // last is the one that stays set.
                ClientOptions.Browser = browser;
                var avlLoginClient = new AvailLoginClient(ClientOptions);
                var result = await avlLoginClient.LoginAsync();
                if (result.IsError)
                {
                    // A cancelled browser flow, reported as the error text UserCancel, gets its
                    // own code E0000027. Any other OIDC error keeps its text in an E0000002
                    // status.
                    if (result.Error == "UserCancel")
                    {
                        signinCallStatus = new CallStatus("E0000027");
                    }
                    else
                    {
                        signinCallStatus = new CallStatus("E0000002", result.Error);
                    }
                }
                else
                {
                    signinCallStatus = await ProcessClientResponse(result);
                }
            }
            catch (UnauthorizedException uae)
            {
                signinCallStatus = new CallStatus("E0000017", uae.CallStatusMessage);
            }
            catch (AvailWebException awex)
            {
                signinCallStatus = new CallStatus("E0000001");
                LogAvailWebException(awex);
            }
            catch (Exception ex)
            {
                LOG.Error(ex);
                signinCallStatus = new CallStatus("E0000001");
            }

            return signinCallStatus;
        }
        /// <summary>
        /// A null result, as LogoutAsync passes, clears the stored id token and logs in again by
        /// the persisted instance and user ids. A non-null result is posted to the Avail login
        /// endpoint, and the returned identity goes to ProcessResponse, which is passed true as its
        /// remember flag.
        /// </summary>
        public async Task<CallStatus> ProcessClientResponse(ITokenResult result)
        {
            var localCredentials = GetPersistedCredentials();
            if (result == null)
            {
                ApplicationContext.IdToken = string.Empty;
                var callStatus = await LoginAsync(localCredentials);
                return callStatus as CallStatus;
            }

            // The Avail user id comes from local storage, not from the token. The OIDC user's idp
            // claim, if present, is forwarded as IdpId.
            var authDTO = new SSOLoginDTO
            {
                AccessToken = result.AccessToken,
                AvailUserId = localCredentials.AvailUserId,
                Authority = "default",
                IdpId = result.User?.FindFirst("idp")?.Value,
            };

            var authenticationResult = await new AvailClient(this).Login.PostLoginAsync(authDTO);

            // Any AuthorityRefreshToken claim from the API is removed first, so the identity holds
            // a single such claim carrying the OIDC refresh token. The Claim constructor rejects a
            // null value, so a token result without a refresh token throws here.
            var refreshTokenClaim = authenticationResult.FindFirst("AuthorityRefreshToken");
            if (refreshTokenClaim != null) authenticationResult.RemoveClaim(refreshTokenClaim);
            authenticationResult.AddClaim(new Claim("AuthorityRefreshToken", result.RefreshToken));

            // The id token is kept because LogoutAsync sends it to end the OIDC session.
            ApplicationContext.IdToken = result.IdentityToken;
            await ProcessResponse(authenticationResult, true);

            return new CallStatus();
        }

        /// <summary>
        /// A null localCredentials is replaced by the persisted record.
        /// </summary>
        private async Task<ICallStatus> LoginAsync(ILocalCredentials localCredentials,
            string email = null, SecureString password = null, bool rememberMe = false)
        {
            localCredentials = localCredentials ?? GetPersistedCredentials() as LocalCredentials;

            var loginDTO = new LoginDTO
            {
                InstanceId = localCredentials.InstanceId,
                AvailUserId = localCredentials.AvailUserId
            };

            // Credentials are attached only when both the email and the password are given. Calls
            // from PersistentLoginCheckAsync and ProcessClientResponse pass neither, so they log
            // in by ids alone.
            if (!string.IsNullOrEmpty(email) && password != null)
            {
                // The SecureString is turned into a plain string here, because the DTO carries the
                // password as text.
                loginDTO.Credentials = new Credentials
                {
                    email = email,
                    password = password.ConvertToUnsecureString()
                };
            }

            return await Login(loginDTO, rememberMe);
        }

        /// <summary>
        /// Only UnauthorizedException and AvailWebException become error statuses. Any other
        /// exception, including one from ProcessResponse, reaches the caller.
        /// </summary>
        private async Task<ICallStatus> Login(LoginDTO loginDTO, bool rememberMe)
        {
            ICallStatus status;
            try
            {
                var client = new AvailClient(this);
                var result = await client.Login.LoginAsync(loginDTO);

                await ProcessResponse(result, rememberMe);

                status = new CallStatus();
            }
            catch (UnauthorizedException ue)
            {
                status = new CallStatus(
                    "E0000017",
                    ue.CallStatusMessage);
            }
            catch (AvailWebException awex)
            {
                status = new CallStatus("E0000001");
                LogAvailWebException(awex);
            }

            return status;
        }

        private async Task<CallStatus> RefreshLoginAsync(ILocalCredentials credentials)
        {
            // Stays null when ProcessRefreshResponse returns null, so the caller receives null
            // rather than an error code.
            CallStatus status = null;

            try
            {
                var client = new AvailClient(this);
                ClaimsIdentity result;

                // If account not stub account (anonymous account)
                if (!credentials.IsAnonymous)
                {
                    LOG.Debug("AvailLoginService.RefreshLogin(ILocalCredentials, out string) - Refreshing login with stored refresh token");

                    var dto = new RefreshLoginDTO
                    {
                        AvailUserId = credentials.AvailUserId,
                        RefreshToken = credentials.RefreshToken
                    };
                    result = await client.Login.RefreshLoginAsync(dto);
                }
                else
                {
                    var dto = new LoginDTO
                    {
                        AvailUserId = credentials.AvailUserId,
                        InstanceId = credentials.InstanceId
                    };
                    result = await client.Login.RefreshAnonymousLoginAsync(dto);
                }

                if (await ProcessRefreshResponse(result) != null)
                {
                    status = new CallStatus();
                }
            }
            catch (UnauthorizedException ue)
            {
                status = new CallStatus(
                    "E0000017",
                    ue.CallStatusMessage);
            }
            catch (AvailWebException awex)
            {
                status = new CallStatus("E0000001");
                LogAvailWebException(awex);
            }

            return status;
        }
        /// <summary>
        /// Uses the persisted refresh token for an OIDC refresh, and the new token result takes the
        /// same ProcessClientResponse path as a browser login. Any exception is logged and returned
        /// as E0000000.
        /// </summary>
        public override async Task<ICallStatus> RefreshAsync()
        {
            CallStatus callStatus;
            try
            {
                var storedCredentials = GetPersistedCredentials();
                AvailLoginClient loginClient = new AvailLoginClient(ClientOptions);
                var result = await loginClient.RefreshAsync(storedCredentials.RefreshToken);
                callStatus = await ProcessClientResponse(result);
            }
            catch (Exception ex)
            {
                LOG.Error(ex);
                callStatus = new CallStatus("E0000000");
            }
            return callStatus;
        }

        /// <summary>
        /// Errors are only logged, and base.LogoutAsync runs in every case through the finally
        /// block.
        /// </summary>
        public override async Task LogoutAsync(IBrowser browser)
        {
            try
            {
                var localCredentials = GetPersistedCredentials();
                ClientOptions.Browser = browser;
                var loginClient = new AvailLoginClient(ClientOptions);
                // The id token must be sent before ProcessClientResponse(null) clears it. That
                // call then deletes nothing further: it logs in again by ids read after the
                // credentials were deleted.
                await loginClient.LogoutAsync(ApplicationContext.IdToken);
                DeleteCredentials(localCredentials);
                await ProcessClientResponse(null);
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

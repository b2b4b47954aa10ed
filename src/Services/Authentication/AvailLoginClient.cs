using System;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using IdentityModel.OidcClient;

namespace Hydrogen.Net.Services.Authentication
{
    /// <summary>
    /// Wraps OidcClient for interactive login, token refresh and logout, returning TokenResult
    /// values.
    /// </summary>
    public class AvailLoginClient
    {
        private OidcClientOptions mOptions;
        private OidcClient mClient;
        public AvailLoginClient(OidcClientOptions options)
        {
            // Logout returns to the same URI as login, which overwrites any post-logout URI the
            // caller set on options.
            options.PostLogoutRedirectUri = options.RedirectUri;
            mOptions = options;
            mClient = new OidcClient(mOptions);
        }
        /// <summary>
        /// Initailize the user login and returns accesstoken and refreshtoken
        /// </summary>
        /// <returns><see cref="TokenResult">TokenResult structure</see>with accesstoken and refreshtoken</returns>
        public async Task<ITokenResult> LoginAsync()
        {
            return await LoginImplAsync();
        }
        /// <summary>
        /// A method to get a new access token with refresh token
        /// </summary>
        /// <returns>A <see cref="TokenResult">TokenResult structure</see> including a new accesstoken and a new refreshtoken</returns>
        public async Task<ITokenResult> RefreshAsync(string refreshToken)
        {
            if (!string.IsNullOrEmpty(refreshToken))
            {
                return await RefreshLoginImplAsync(refreshToken);
            }

            // Null or empty refresh token returns null without contacting the server, so callers
            // must check for null.
            return null;
        }
        /// <summary>
        /// A method for logout.
        /// </summary>
        /// <param name="identityToken">A parameter to identify the user</param>
        public async Task LogoutAsync(string identityToken)
        {
            await LogoutImplAsync(identityToken);
        }
        /// <summary>
        /// A method initailize the login process
        /// </summary>
        /// <returns><see cref="TokenResult">TokenResult structure</see>including accesstoken</returns>
        internal async Task<TokenResult> LoginImplAsync()
        {
            try
            {
                LoginResult result;
                LoginRequest request = new LoginRequest();    

                result = await mClient.LoginAsync(request);

                // A user cancel is not thrown; it comes back as a TokenResult with IsError set and
                // Error "UserCancel".
                if (result.IsError && result.Error != "UserCancel")
                {
                    throw new Exception(result.Error);
                }
                
                return new TokenResult(result);

            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported the same way as a user cancel, so callers see one error
                // value for both.
                return await Task.FromResult(new TokenResult {IsError = true,Error = "UserCancel"});
            }
            catch (Exception e)
            {
                // Rethrowing with "throw e" resets the stack trace to this method.
                throw e;
            }
        }

        internal async Task<TokenResult> RefreshLoginImplAsync(string refreshToken)
        {
            IdentityModel.OidcClient.Results.RefreshTokenResult result;
            try
            {
                result = await mClient.RefreshTokenAsync(refreshToken);
            }
            catch (Exception e)
            {
                throw e;
            }
            // Unlike login, every refresh error is thrown, so a failed refresh never returns a
            // TokenResult.
            if (result.IsError)
            {
                throw new Exception(result.Error);
            }
            return new TokenResult(result);
        }
        internal async Task LogoutImplAsync(string identityToken)
        {
            try
            {
                // The identity token is sent as the hint so the provider knows which session to
                // end.
                LogoutRequest req = new LogoutRequest()
                {
                    IdTokenHint = identityToken,

                };
                await mClient.LogoutAsync(req);
            }
            catch (Exception e)
            {

                throw e;
            }
        }
    }
}

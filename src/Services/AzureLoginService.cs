using System;
using System.Threading.Tasks;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.Services
{
    /// <summary>
    /// Sign-in at Azure AD or ADFS 3 in the sign-in window (authorization code flow); the code the
    /// provider returns is the token handed to the server.
    /// </summary>
    public class AzureLoginService : ExternalLoginService
    {
        public override bool CanLogout => true;

        protected override async Task<string> GetAccessTokenAsync()
        {
            var options = new ExternalAuthorizationOptions
            {
                ClientId = mClient,
                AuthorizationEndpoint = mAuthority,
                CallbackUri = mRedirectUri.OriginalString,
                ResponseType = "code",
                Scope = "openid profile email",
                State = Guid.NewGuid().ToString()
            };
            var response = await new ExternalAuthenticationContext(options).AuthorizeAsync();

            if (response.IsError)
                throw new Exception(response.ErrorDescription ?? response.Error);

            return response.Code;
        }
    }
}

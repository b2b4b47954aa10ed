/*
 * Carries the tokens, expiry, user and error state of an OIDC login or refresh as one
 * ITokenResult. Each constructor copies fields from an IdentityModel result, and the empty
 * constructor lets callers set fields themselves, as LoginImplAsync does for a cancelled login.
 */
using System;
using System.Security.Claims;
using AVAIL.Infrastructure.Interfaces;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;

namespace Hydrogen.Net.Services.Authentication
{
    public class TokenResult : ITokenResult
    {
        public string IdentityToken { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public DateTimeOffset AccessTokenExpiration { get; set; }

        public virtual bool IsError { get; set; }

        public virtual string Error { get; set; }

        public ClaimsPrincipal User { get; set; }

        public TokenResult()
        {
        }

        /// <summary>
        /// Only the login mapping sets User, so a result built from a refresh leaves User null.
        /// </summary>
        public TokenResult(RefreshTokenResult tokenResult) : this()
        {
            this.IdentityToken = tokenResult.IdentityToken;
            this.AccessToken = tokenResult.AccessToken;
            this.RefreshToken = tokenResult.RefreshToken;
            this.AccessTokenExpiration = tokenResult.AccessTokenExpiration;
            // IsError and Error are copied as they are, so a failed result still yields an object
            // and callers must check IsError.
            this.IsError = tokenResult.IsError;
            this.Error = tokenResult.Error;
        }

        public TokenResult(LoginResult loginResult) : this()
        {
            this.IdentityToken = loginResult.IdentityToken;
            this.AccessToken = loginResult.AccessToken;
            this.RefreshToken = loginResult.RefreshToken;
            this.AccessTokenExpiration = loginResult.AccessTokenExpiration;
            this.User = loginResult.User;
            this.IsError = loginResult.IsError;
            this.Error = loginResult.Error;
        }
    }
}

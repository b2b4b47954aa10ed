/*
 * Drives an interactive external login. Construction stamps the options object with a fresh nonce.
 * AuthorizeAsync then builds an authorize URL from those options and hands it to the login web UI,
 * which waits for the callback URI. Logout sends an end-session URL through the same UI.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using AVAIL.Infrastructure.Events;
using Hydrogen.Net.Core.Events;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Models;
using System.Security.Principal;
using Avail.WebAPI.SDK.Clients;
using Hydrogen.Net.Interface;
using Hydrogen.Net.Utilities;
using Hydrogen.Net.Core.Models;
using IdentityModel.Client;

namespace Hydrogen.Net.Services
{
	public sealed class ExternalAuthenticationContext
	{
		internal ExternalAuthorizationOptions mAuthorizationOptions;
		internal ExternalLoginWebUI mWebUI;
		internal readonly Guid mNonce;

		public ExternalAuthenticationContext(ExternalAuthorizationOptions authorizationOptions)
		{
			if (authorizationOptions == null)
				throw new ArgumentNullException(nameof(authorizationOptions));

			mAuthorizationOptions = authorizationOptions;
			mWebUI = new ExternalLoginWebUI("Login to AVAIL");
			mNonce = Guid.NewGuid();
			// This overwrites any nonce already on the options object the caller passed in, so the
			// caller's instance carries this context's nonce afterwards.
			mAuthorizationOptions.Nonce = mNonce.ToString();
		}

		public async Task<IdentityModel.Client.AuthorizeResponse> AuthorizeAsync()
		{
			// Only the endpoint and these six option values shape the URL; the IdentityModel
			// helper adds the values as query parameters.
			var target = new IdentityModel.Client.RequestUrl(mAuthorizationOptions.AuthorizationEndpoint)
				.CreateAuthorizeUrl(
					clientId: mAuthorizationOptions.ClientId,
					responseType: mAuthorizationOptions.ResponseType,
					scope: mAuthorizationOptions.Scope,
					redirectUri: mAuthorizationOptions.CallbackUri,
					state: mAuthorizationOptions.State,
					nonce: mAuthorizationOptions.Nonce);

			// The callback URI is given to the web UI alongside the start URL, and both must be
			// absolute URIs or the Uri constructor throws.
			return await mWebUI.AcquireAuthorizationAsync(new Uri(target), new Uri(mAuthorizationOptions.CallbackUri)).ConfigureAwait(false);
		}

		public async Task Logout(string token)
		{
			// The query values are encoded, so a token, state or redirect URI that contains
			// reserved characters keeps the URL intact.
			var target = mAuthorizationOptions.LogoutEndpoint + "?id_token_hint=" + HttpUtility.UrlEncode(token) + "&" + "state=" + HttpUtility.UrlEncode(mAuthorizationOptions.State) + "&" + "post_logout_redirect_uri=" + HttpUtility.UrlEncode(mAuthorizationOptions.PostLogoutRedirectUri);
			await mWebUI.Logout(new Uri(target), new Uri(mAuthorizationOptions.PostLogoutRedirectUri));
		}
	}
}

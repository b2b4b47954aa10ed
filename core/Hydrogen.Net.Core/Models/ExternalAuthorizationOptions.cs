/*
 * Plain settings holder with no logic; each value is read and written as text, and nothing here
 * checks or fills it in.
 */
namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// Settings of a browser sign-in at an external provider.
    /// </summary>
    public class ExternalAuthorizationOptions
    {
        public string ClientId { get; set; }

        public string AuthorizationEndpoint { get; set; }

        public string CallbackUri { get; set; }

        public string ResponseType { get; set; }

        public string Scope { get; set; }

        /// <summary>
        /// State and Nonce are only stored here; nothing in this class generates or compares them.
        /// </summary>
        public string State { get; set; }

        public string Nonce { get; set; }

        public string LogoutEndpoint { get; set; }

        public string PostLogoutRedirectUri { get; set; }
    }
}

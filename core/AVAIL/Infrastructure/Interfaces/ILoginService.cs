/*
 * Covers the sign-in cycle: sign-in by email and password or through an OIDC browser, a check of a
 * persisted login, token refresh and sign-out. Sign-in, the persisted check and RefreshAsync
 * report an ICallStatus, while RefreshLoginAsync yields a string.
 */
using System.Security;
using System.Threading.Tasks;
using IdentityModel.OidcClient.Browser;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Signs the user in and out and keeps the credentials.
    /// </summary>
    public interface ILoginService
    {
        bool HasOwnLogin { get; }

        bool CanLogout { get; }

        Task<ICallStatus> LoginAsync(string email, SecureString password, bool rememberMe, string token = "");

        Task<ICallStatus> LoginAsync(IBrowser browser);

        Task<ICallStatus> PersistentLoginCheckAsync();

        Task<string> RefreshLoginAsync();

        Task<ICallStatus> RefreshAsync();

        IProvider GetLoginProvider(string value);

        Task LogoutAsync(IBrowser browser);

        bool ValidateAccessToken();

        ILocalCredentials GetPersistedCredentials();

        void DeleteCredentials(ILocalCredentials localCredentials);
    }
}

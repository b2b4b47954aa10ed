/*
 * Forwards every ILoginService member to the worker set through SetWorker. Until SetWorker has
 * been called, mWorker is null, so any member throws a NullReferenceException. SetWorker must
 * therefore run before the wrapper is used.
 */
using System.Security;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using IdentityModel.OidcClient.Browser;

namespace Hydrogen.Net.Services
{
    /// <summary>
    /// The login service handed out by LoginServiceFactory: forwards every call to the service the
    /// factory chose, so the choice can be made after the wrapper was handed out.
    /// </summary>
    public class LoginServiceWorker : ILoginService
    {
        private ILoginService mWorker;

        /// <summary>
        /// Replacing the worker redirects only later calls. Tasks already returned by the previous
        /// worker keep running on it. The field is not locked.
        /// </summary>
        public void SetWorker(ILoginService worker)
        {
            mWorker = worker;
        }

        public bool HasOwnLogin => mWorker.HasOwnLogin;

        public bool CanLogout => mWorker.CanLogout;

        public Task<ICallStatus> LoginAsync(string email, SecureString password, bool rememberMe, string token = "") => mWorker.LoginAsync(email, password, rememberMe, token);

        public Task<ICallStatus> LoginAsync(IBrowser browser) => mWorker.LoginAsync(browser);

        public Task<ICallStatus> PersistentLoginCheckAsync() => mWorker.PersistentLoginCheckAsync();

        public Task<string> RefreshLoginAsync() => mWorker.RefreshLoginAsync();

        public Task<ICallStatus> RefreshAsync() => mWorker.RefreshAsync();

        public IProvider GetLoginProvider(string value) => mWorker.GetLoginProvider(value);

        public Task LogoutAsync(IBrowser browser) => mWorker.LogoutAsync(browser);

        public bool ValidateAccessToken() => mWorker.ValidateAccessToken();

        public ILocalCredentials GetPersistedCredentials() => mWorker.GetPersistedCredentials();

        public void DeleteCredentials(ILocalCredentials localCredentials) => mWorker.DeleteCredentials(localCredentials);
    }
}

/*
 * Shared base for login services: it keeps the signed-in user's credentials in ApplicationContext
 * and mirrors them in a local credential store reached through AvailClient repositories. Derived
 * services do the provider-specific login or refresh and pass the resulting claims identity to
 * ProcessResponse or ProcessRefreshResponse. Those methods replace the in-memory credentials and
 * persist them, and for a non-anonymous user they load flag and application configuration from the
 * server. The store is treated as holding one credential row: GetPersistedCredentials creates an
 * anonymous row when none exists, and the credential SaveCredentials overload overwrites that row
 * rather than adding rows.
 */
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avail.WebAPI.SDK.Clients;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Events;
using IdentityModel.OidcClient.Browser;
using Hydrogen.Net.Core.Models;
using System.Security;
using System.Security.Principal;

namespace Hydrogen.Net.Services
{
    public abstract class LoginServiceBase : AServiceBase, ILoginService
    {
        /// <summary>
        /// Margin used by ValidateAccessToken, so that a token this close to expiry already counts
        /// as invalid and is refreshed before it lapses.
        /// </summary>
        private const int REFRESH_SKEW_MINUTES = 3;

        public abstract bool HasOwnLogin { get; }

        public abstract bool CanLogout { get; } // Allow user to hide (disable some menu items) when the user cannot logout.

        public abstract Task<ICallStatus> LoginAsync(string email, SecureString password, bool rememberMe, string token = "");

        public abstract Task<ICallStatus> PersistentLoginCheckAsync();

        public abstract Task<string> RefreshLoginAsync();

        public abstract Task<ICallStatus> LoginAsync(IBrowser browser);
        public abstract Task<ICallStatus> RefreshAsync();

        public virtual IProvider GetLoginProvider(string value)
        {
            return null;
        }         

        public virtual Task LogoutAsync(IBrowser browser)
        {
            ApplicationContext.LocalCredentials.AccessToken = string.Empty;
            ApplicationContext.LocalCredentials.RefreshToken = string.Empty;
            ApplicationContext.IdToken = string.Empty;
            return Task.CompletedTask;
        }

        public virtual bool ValidateAccessToken()
        {
            if (ApplicationContext.LocalCredentials.IsAuthenticated)
            {
                // Example: with an expiry of 10:05 UTC, a check at 10:00 compares 10:03 < 10:05
                // and passes. A check at 10:03 compares 10:06 and fails.
                return DateTime.UtcNow.AddMinutes(REFRESH_SKEW_MINUTES) <
                       ApplicationContext.LocalCredentials.Expiry;
            }
            else
            {
                return false;
            }
        }

        protected async Task<bool> ProcessResponse(System.Security.Claims.ClaimsIdentity claims, bool storeRefreshToken = true)
        {
            var rval = false;
            // Captured before the credentials are replaced, so that a change of user id can be
            // detected and the channel cache cleared.
            var previousUserId = ApplicationContext.LocalCredentials.AvailUserId;
            ApplicationContext.LocalCredentials = new Hydrogen.Net.Core.Models.LocalCredentials(claims);
            // Cached channels carry the claims of the user who loaded them.
            if (ApplicationContext.LocalCredentials.AvailUserId != previousUserId)
            {
                Cache.MemoryCache.Channels.Process(channels => channels.Clear());
            }
            // storeRefreshToken is passed as rememberMe, so the refresh token is written to the
            // store only when requested.
            SaveCredentials(ApplicationContext.LocalCredentials, storeRefreshToken);
            // Must be set on client before we call getting data from server
            if (!ApplicationContext.LocalCredentials.IsAnonymous)
            {
                CurrentPrincipalFacade.Instance.SetIdentity(ApplicationContext.LocalCredentials);
                var client = new AvailClient(this, ((LocalCredentials)ApplicationContext.LocalCredentials).ClaimsIdentity, true);
                // Flag configurations are fetched for the account id in the new claims. Anonymous
                // credentials skip both requests and keep whatever configuration
                // ApplicationContext already holds.
                var flagConfigurations = await client.Plans.GetFlagConfigurationsAsync((Guid)ApplicationContext.LocalCredentials.AccountId);
                ApplicationContext.Configurations = await client.ApplicationConfiguration.GetApplicationConfigurationAsync();
                ApplicationContext.FlagConfigurations = flagConfigurations.Cast<IFlagConfiguration>().ToList();
            }
            return rval;
        }

        protected async Task<string> ProcessRefreshResponse(System.Security.Claims.ClaimsIdentity identity, bool storeRefreshToken = true)
        {
            var accessToken = string.Empty;
            // Save
            await ProcessResponse(identity, storeRefreshToken);

            // Access token is obtained from claims identity and returned
            var claim = identity.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            // The token comes from the "AccessToken" claim of the identity passed in, not from the
            // rebuilt LocalCredentials. An empty string is returned when no such claim exists.
            if (claim != null)
            {
                accessToken = claim.Value;
            }

            return accessToken;
        }

        /// <summary>
        /// This function must be public or else the Windows security (winauth) client authentication context crashes when it tries to revoke security tokens.
        /// </summary>
        public ILocalCredentials GetPersistedCredentials()
        {
            try
            {
                // Only the first stored row is read. When the store is empty, an anonymous row is
                // created and saved so that later calls find it.
                var credentials = AvailClient.CredentialsRepository.Get().FirstOrDefault();

                if (credentials == null)
                {
                    credentials = InitializeAnonymousCredentials();
                }

                return credentials;
            }
            catch (Exception ex)
            {
                LOG.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Upserts plugin credentials keyed by Id. An existing row gets only its access and refresh
        /// tokens updated and is returned; otherwise the new object is inserted and returned.
        /// Failures are logged and return null.
        /// </summary>
        protected PluginCredentials SaveCredentials(PluginCredentials newCredentials)
        {
            try
            {
                var oldCredentials = AvailClient.PluginCredentialsRepository.Get().FirstOrDefault(x => x.Id == newCredentials.Id);
                if (oldCredentials != null)
                {
                    oldCredentials.AccessToken = newCredentials.AccessToken;
                    oldCredentials.RefreshToken = newCredentials.RefreshToken;
                    AvailClient.PluginCredentialsRepository.Update(oldCredentials);
                }
                else
                {
                    AvailClient.PluginCredentialsRepository.Insert(newCredentials);
                    oldCredentials = newCredentials;
                }

                AvailClient.Save();
                return oldCredentials;
            }
            catch (Exception ex)
            {
                LOG.Error(ex);
                return null;
            }
        }

        public void DeleteCredentials(ILocalCredentials localCredentials)
        {
            try
            {
                // Removes the row for this user id, then every plugin credential whatever its
                // owner, saving after each stage.
                var localCredential = AvailClient.CredentialsRepository.Get().FirstOrDefault(x => x.AvailUserId == localCredentials.AvailUserId);
                AvailClient.CredentialsRepository.Delete(localCredential);
                AvailClient.Save();

                foreach (var pluginCredentials in AvailClient.PluginCredentialsRepository.Get().ToList())
                {
                    AvailClient.PluginCredentialsRepository.Delete(pluginCredentials);
                }

                AvailClient.Save();
            }
            catch (Exception ex)
            {
                LOG.Error(ex);
                throw;
            }
        }

        protected LocalCredentials InitializeAnonymousCredentials()
        {
            var credentials = new LocalCredentials
            {
                Id = Guid.NewGuid(),
                InstanceId = Guid.NewGuid(),
                IsAnonymous = true
            };
            AvailClient.CredentialsRepository.Insert(credentials);
            AvailClient.Save();
            return credentials;
        }

        protected ILocalCredentials SaveCredentials(ILocalCredentials newCredentials, bool rememberMe = false)
        {
            try
            {
                // Overwrites the first stored row instead of inserting, so a row must already
                // exist. If none does, the field writes throw, the error is logged and null is
                // returned. The access token is not copied here.
                var credentials = AvailClient.CredentialsRepository.Get().FirstOrDefault();

                credentials.AvailUserId = newCredentials.AvailUserId;
                credentials.InstanceId = newCredentials.InstanceId;
                credentials.IsAnonymous = newCredentials.IsAnonymous;
                credentials.Email = newCredentials.Email;
                credentials.NamespaceId = newCredentials.NamespaceId;

                // We want to store refresh tokens only if we ask user to remember us
                if (rememberMe)
                    credentials.RefreshToken = newCredentials.RefreshToken;

                AvailClient.Save();
                return credentials;
            }
            catch (Exception ex)
            {
                LOG.Error(ex);
                return null;
            }
        }

    }
}

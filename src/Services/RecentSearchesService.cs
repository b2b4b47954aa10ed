/*
 * Fetches and deletes the current user's recent searches through the Avail web API client. It
 * builds a new authenticated client on each call and turns every failure into a log entry instead
 * of an exception.
 */
namespace Hydrogen.Net.Services
{
    using AVAIL.Infrastructure;
    using AVAIL.Infrastructure.Interfaces;
    using Avail.WebAPI.SDK.Clients;
    using Avail.WebAPI.SDK.Exceptions;
    using Exceptions;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Utilities;
    using System.Threading.Tasks;
    
    public class RecentSearchesService : AServiceBase, IRecentSearchesService
    {
        /// <summary>
        /// Number of recent searches requested from the server in each fetch.
        /// </summary>
        private const int SIZE = 10;

        public RecentSearchesService(ILoginService loginService) : base(loginService)
        {
        }

        #region IRecentSearchesService Members

        public async Task<List<RecentSearch>> GetRecentSearchesAsync(string channelId, string prefix = null, CancellationToken ct = default(CancellationToken))
        {
            // Starts as an empty list, so a failed request returns empty rather than null; a
            // result from the client replaces it.
            var recentSearches = new List<RecentSearch>();

            try
            {
                var client = new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity, false);

                recentSearches = await client.RecentSearches.GetRecentSearchesAsync(SIZE, channelId, prefix, ct);
            }
            catch (AvailWebException awex)
            {
               LogAvailWebException(awex);
            }
            catch (Exception e)
            {
                LOG.Error(e);
            }
            return recentSearches;
        }

        /// <summary>
        /// Errors are logged and swallowed, so callers cannot tell a failed delete from a
        /// successful one.
        /// </summary>
        public async Task DeleteRecentSearch(RecentSearch recentSearch, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                var client = new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity, false);

                await client.RecentSearches.DeleteRecentSearch(recentSearch, ct);
            }
            catch (AvailWebException e)
            {
                LogAvailWebException(e);
            }
            catch (Exception e)
            {
                LOG.Error(e);
            }
        }

        #endregion
    }
}

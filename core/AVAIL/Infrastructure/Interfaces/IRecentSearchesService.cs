/*
 * Lists the user's recent searches for a channel, identified here by a string id, and deletes
 * single entries.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Reads and deletes the user's recent searches.
    /// </summary>
    public interface IRecentSearchesService
    {
        /// <summary>
        /// The prefix is optional and defaults to null.
        /// </summary>
        Task<List<RecentSearch>> GetRecentSearchesAsync(string channelId, string prefix = null, CancellationToken ct = default(CancellationToken));

        Task DeleteRecentSearch(RecentSearch recentSearch, CancellationToken ct = default(CancellationToken));
    }
}

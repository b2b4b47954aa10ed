/*
 * Gives asynchronous access to the account's dynamic paths and their configuration. Each call
 * takes an optional cancellation token that defaults to none.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Reads and adds dynamic paths.
    /// </summary>
    public interface IDynamicPathService
    {
        Task<IList<IDynamicPathConfig>> GetDynamicPathConfigAsync(CancellationToken ct = default);

        /// <summary>
        /// Takes a whole list of paths to add in one call.
        /// </summary>
        Task AddDynamicPathsAsync(IList<IDynamicPath> dynamicPaths, CancellationToken ct = default);

        Task<IList<IDynamicPath>> GetDynamicPathsAsync(CancellationToken ct = default);
    }
}

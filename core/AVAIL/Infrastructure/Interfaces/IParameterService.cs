/*
 * Reads, saves and deletes tags in the context of a channel. Every call is asynchronous and takes
 * an optional cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Reads and changes tags.
    /// </summary>
    public interface IParameterService
    {
        /// <summary>
        /// Takes the new tag together with its original form.
        /// </summary>
        Task SaveAsync(IChannel channel, IParameter parameter, IParameter originalParameter, CancellationToken ct = default(CancellationToken));

        Task DeleteAsync(IChannel channel, IParameter parameter, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Channel-wide tags come back as IChannelParameter. The overload with a content id returns
        /// plain IParameter values for that one item.
        /// </summary>
        Task<IList<IChannelParameter>> GetParametersAsync(IChannel channel, CancellationToken ct = default(CancellationToken));

        Task<IList<IParameter>> GetParametersAsync(IChannel channel, Guid contentId, CancellationToken ct = default(CancellationToken));

        Task<IList<IChannelParameter>> GetParametersWithKeyRestrictionAsync(IChannel channel, CancellationToken ct = default(CancellationToken));
    }
}

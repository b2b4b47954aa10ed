using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces.Strategies;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Reads channels and adds content to them.
    /// </summary>
    public interface IChannelService
    {
        Task<IChannel> GetChannelAsync(Guid id);

        Task<IEnumerable<IChannel>> GetAllWriteAsync();

        Task<int> GetContentCount(IChannel channel);

        Task<bool> AddContentAsync(IIndexChannel channel, IIndexContent[] content, CancellationToken ct);

        /// <summary>
        /// The chain of thumbnail providers a content item asks for its previews.
        /// </summary>
        IThumbnailProvider BuildThumbnailChain();
    }
}

using System.Collections.Generic;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A content item produced by indexing.
    /// </summary>
    public interface IIndexContent
    {
        IEnumerable<IIndexChannel> ChannelsToRemove { get; }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Core.Events.ChannelEvents
{
    /// <summary>
    /// Published after each batch of indexed content was added to a channel.
    /// </summary>
    public class ChannelIndexingAlert : PubSubEvent<ChannelIndexingAlertArgs>
    {
    }

    public class ChannelIndexingAlertArgs : EventArgs
    {
        public ChannelIndexingAlertArgs(IIndexChannel channel, IEnumerable<IIndexContent> content)
        {
            Channel = channel;
            Content = content?.ToList() ?? new List<IIndexContent>();
        }

        public IIndexChannel Channel { get; }

        public IList<IIndexContent> Content { get; }
    }

    /// <summary>
    /// Published when an index job has added all its content to a channel.
    /// </summary>
    public class ChannelIndexingCompleteAlert : PubSubEvent<ChannelIndexingCompleteAlertArgs>
    {
    }

    public class ChannelIndexingCompleteAlertArgs : EventArgs
    {
        public ChannelIndexingCompleteAlertArgs(IIndexChannel channel, IEnumerable<Guid> removedChannelIds)
        {
            Channel = channel;
            RemovedChannelIds = removedChannelIds?.ToList() ?? new List<Guid>();
        }

        public IIndexChannel Channel { get; }

        /// <summary>
        /// Channels the indexed content was taken out of.
        /// </summary>
        public IList<Guid> RemovedChannelIds { get; }
    }
}

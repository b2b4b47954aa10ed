/*
 * Indexing runs through ProcessIndexJob. The service also exposes its status and the channel,
 * synchronization, analytics and add-in services it works with. The add-in service is the only one
 * a caller can replace, since it alone has a setter.
 */
using System.Collections.Generic;
using AVAIL.Infrastructure;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Indexes folders and web pages into channels.
    /// </summary>
    public interface IIndexContentService
    {
        IndexServiceStatusEnum Status { get; }

        IChannelService ChannelService { get; }

        ISynchronizationService SynchronizationService { get; }

        IAnalyticsService AnalyticsService { get; }

        IAddinService AddinService { get; set; }

        void ProcessIndexJob(IIndexJob job);

        Dictionary<string, int> GetFileTypes(List<string> itemsToScan);
    }
}

using AVAIL.Infrastructure.Events;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.Core.Events.PublishEvents
{
    /// <summary>
    /// Progress of a cloud upload job.
    /// </summary>
    public class PublishStatusChange : PubSubEvent<JobStatus>
    {
    }
}

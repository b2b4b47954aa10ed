using System;
using AVAIL.Infrastructure.Events;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.Core.Events
{
    /// <summary>
    /// Asks the index service to cancel a job.
    /// </summary>
    public class CancelIndexJobEvent : PubSubEvent<CancelIndexJobEventArgs>
    {
    }

    public class CancelIndexJobEventArgs : EventArgs
    {
        public CancelIndexJobEventArgs(Guid jobId)
        {
            JobId = jobId;
        }

        public Guid JobId { get; }
    }

    /// <summary>
    /// Progress of an index job.
    /// </summary>
    public class IndexContentStatusChangeEvent : PubSubEvent<IndexJobStatus>
    {
    }
}

using System;
using AVAIL.Infrastructure;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// Progress of a cloud upload job, posted to the UI.
    /// </summary>
    public class JobStatus
    {
        public Guid JobStatusId { get; set; }

        public Guid JobItemId { get; set; }

        public IndexJobStatusEnum JobStatusEnum { get; set; }

        public string StatusMessage { get; set; }

        public int PercentageComplete { get; set; }

        public int TotalJobs { get; set; }

        public bool IsUploadJob { get; set; }

        public Guid ChannelId { get; set; }

        public string ChannelName { get; set; }

        public string JobType { get; set; }
    }

    /// <summary>
    /// Progress of an index job, posted to the UI.
    /// </summary>
    public class IndexJobStatus
    {
        public Guid JobID { get; set; }

        public IndexJobStatusEnum JobStatus { get; set; }

        public int PercentComplete { get; set; }

        public string StatusMessage { get; set; }

        public Guid ChannelId { get; set; }

        public string ChannelName { get; set; }
    }
}

using System;
using System.Threading.Tasks;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A cloud upload job as it travels through the job queue.
    /// </summary>
    public interface IUploadItem
    {
        /// <summary>
        /// Id of the batch the job belongs to (status posts are grouped by it).
        /// </summary>
        Guid JobStatusId { get; }

        Guid JobId { get; }

        int JobItemCount { get; set; }

        string PayloadType { get; }

        string TempPath { get; }

        ICloudService CloudService { get; set; }

        string Serialize();

        Task ProcessJob();

        Task ProcessJobError(Exception ex);
    }
}

/*
 * Declares the upload step for each kind of IUploadItem that ICloudJobFactory builds: publish,
 * thumbnail and channel preview image. It also declares a call that records an error for a job.
 * Every call is async with an optional cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Uploads cloud jobs.
    /// </summary>
    public interface ICloudService
    {
        Task PerformPublishJobUpload(IUploadItem job, CancellationToken ct = default(CancellationToken));

        Task PerformThumbnailJobUpload(IUploadItem job, CancellationToken ct = default(CancellationToken));

        Task PerformChannelPreviewImageJobUpload(IUploadItem job, CancellationToken ct = default(CancellationToken));

        Task LogUploadItemError(IUploadItem job, Exception ex, CancellationToken ct = default(CancellationToken));
    }
}

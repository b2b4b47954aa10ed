/*
 * Declares how upload items are built for three kinds of cloud work: publishing content to a
 * channel, uploading a channel's preview image, and uploading content thumbnails. Each one takes
 * the account id and a job context.
 */
using System;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;

namespace AVAIL.Infrastructure.Interfaces.Factories
{
    /// <summary>
    /// Makes cloud upload jobs.
    /// </summary>
    public interface ICloudJobFactory
    {
        /// <summary>
        /// If they are not given, itemCount defaults to 1 and jobId to null.
        /// </summary>
        IUploadItem CreatePublishJob(Guid accountId, IJobContext jobContext, IContent content, string sourceChannelName, Guid sourceChannelId,
            Guid cloudChannelId, ChannelTypeEnum publishType, int itemCount = 1, Guid? jobId = null);

        IUploadItem CreateUploadChannelPreviewImageJob(Guid accountId, IJobContext jobContext, string previewImageLocation, Guid channelId = new Guid());

        IUploadItem CreateThumbnailJob(Guid accountId, IJobContext jobContext, IContent content, string sourceChannelName, Guid sourceChannelId, int itemCount = 1, Guid? jobId = null);
    }
}

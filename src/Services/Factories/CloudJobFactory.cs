/*
 * Builds the three upload job kinds (publish, thumbnail and channel preview image), filling in
 * ids, job context, payload type, path and item count. Each job gets the shared AWSCloudService
 * only when its context type is AWS; otherwise CloudService is null. The job context and content
 * are cast to the concrete JobContextBase and Content types, so other implementations throw
 * InvalidCastException.
 */
using System;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Interfaces.Factories;
using System.Linq;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Core.Models.Cloud;

namespace Hydrogen.Net.Services.Factories
{
    public class CloudJobFactory : ICloudJobFactory
    {
        /// <summary>
        /// Written to each job's PayloadType, copied into the queued Job envelope, and compared by
        /// JobQueueManager to choose the status text.
        /// </summary>
        private const string PUBLISH_JOB_PAYLOAD_TYPE = "Hydrogen.Net.Core.Models.PublishJob";
        private const string THUMBNAIL_JOB_PAYLOAD_TYPE = "Hydrogen.Net.Core.Models.UploadThumbnailJob";
        private const string CHANNEL_PREVIEW_JOB_PAYLOAD_TYPE = "Hydrogen.Net.Core.Models.Cloud.UploadChannelPreviewImageJob";

        private AWSCloudService AWSCloudService { get; set; }

        public CloudJobFactory(AWSCloudService awsCloudService)
        {
            AWSCloudService = awsCloudService;
        }

        public IUploadItem CreatePublishJob(Guid accountId, IJobContext jobContext, IContent content, string sourceChannelName, Guid sourceChannelId, 
            Guid cloudChannelId, ChannelTypeEnum publishType, int itemCount = 1, Guid? jobId = null)
        {
            // A supplied jobId is kept, and a null one gets a fresh Guid. FullPath requires at
            // least one location: with none, FirstOrDefault returns null and reading Value throws,
            // whereas the thumbnail job gets a null path instead.
            var job = new PublishJob()
            {
                JobId = jobId == null ? Guid.NewGuid() : jobId.Value,
                AccountId = accountId,
                JobContext = (JobContextBase)jobContext,
                Content = (Content)content,
                CloudChannelId = cloudChannelId,
                SourceChannelId = sourceChannelId,
                SourceChannelName = sourceChannelName,
                PublishType = publishType,
                PayloadType = PUBLISH_JOB_PAYLOAD_TYPE,
                FullPath = content.Locations.FirstOrDefault().Value,
                JobItemCount = itemCount
            };

            // A non-AWS context leaves the job without a cloud service, whatever service the
            // factory holds.
            if (jobContext.JobContextType == JobContexts.AWS)
                job.CloudService = AWSCloudService;
            else
                job.CloudService = null;

            return job;
        }

        /// <summary>
        /// The default channelId is Guid.Empty. JobItemCount is not set here, so the job reports
        /// whatever default the type gives it.
        /// </summary>
        public IUploadItem CreateUploadChannelPreviewImageJob(Guid accountId, IJobContext jobContext, string previewImageLocation, Guid channelId = new Guid())
        {
            var job = new UploadChannelPreviewImageJob()
            {
                JobId = Guid.NewGuid(),
                AccountId = accountId,
                JobContext = (JobContextBase)jobContext,
                PreviewImageLocation = previewImageLocation,
                PayloadType = CHANNEL_PREVIEW_JOB_PAYLOAD_TYPE,
                FullPath = previewImageLocation
            };

            if (jobContext.JobContextType == JobContexts.AWS)
                job.CloudService = AWSCloudService;
            else
                job.CloudService = null;

            // An empty channelId leaves ChannelId at its default, and PostJobStatus then reports
            // that value.
            if (channelId != Guid.Empty)
                job.ChannelId = channelId;

            return job;
        }

        /// <summary>
        /// The source channel name and id go into ChannelName and ChannelId, which PostJobStatus
        /// reports for thumbnail jobs.
        /// </summary>
        public IUploadItem CreateThumbnailJob(Guid accountId, IJobContext jobContext, IContent content, string sourceChannelName, Guid sourceChannelId, int itemCount = 1, Guid? jobId = null)
        {
            var job = new UploadThumbnailJob()
            {
                JobId = jobId == null ? Guid.NewGuid() : jobId.Value,
                AccountId = accountId,
                JobContext = (JobContextBase)jobContext,
                Content = (Content)content,
                PayloadType = THUMBNAIL_JOB_PAYLOAD_TYPE,
                FullPath = content.Locations.FirstOrDefault()?.Value,
                ChannelName = sourceChannelName,
                ChannelId = sourceChannelId,
                JobItemCount = itemCount
            };

            if (jobContext.JobContextType == JobContexts.AWS)
                job.CloudService = AWSCloudService;
            else
                job.CloudService = null;

            return job;
        }
    }
}

using System;
using System.IO;
using System.Threading.Tasks;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Models.Cloud;
using Newtonsoft.Json;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// Base of the cloud upload jobs. A job travels through the message queue as JSON (see
    /// <see cref="Job"/>); the cloud service is attached again after it is read back.
    /// </summary>
    public abstract class UploadJob : IUploadItem
    {
        private const string TEMP_FOLDER = "AvailUploadJobs";

        protected UploadJob()
        {
            TempPath = Path.Combine(Path.GetTempPath(), TEMP_FOLDER, Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Id of the batch the job belongs to; the factory gives every job of one batch the same id.
        /// </summary>
        public Guid JobId { get; set; }

        /// <summary>
        /// Status posts of a batch are grouped under this id, which is the batch's
        /// <see cref="JobId"/>.
        /// </summary>
        [JsonIgnore]
        public Guid JobStatusId => JobId;

        public Guid AccountId { get; set; }

        public JobContextBase JobContext { get; set; }

        public string PayloadType { get; set; }

        public string FullPath { get; set; }

        public int JobItemCount { get; set; }

        /// <summary>
        /// Working folder of this job, deleted by the queue consumer after a successful run.
        /// </summary>
        public string TempPath { get; set; }

        [JsonIgnore]
        public ICloudService CloudService { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        public async Task ProcessJob()
        {
            var cloudService = GetCloudService();
            Directory.CreateDirectory(TempPath);
            await Upload(cloudService);
        }

        public async Task ProcessJobError(Exception ex)
        {
            await GetCloudService().LogUploadItemError(this, ex);
        }

        protected abstract Task Upload(ICloudService cloudService);

        private ICloudService GetCloudService()
        {
            if (CloudService == null)
            {
                throw new InvalidOperationException("No cloud service is attached to upload job " + JobId);
            }

            return CloudService;
        }
    }

    /// <summary>
    /// Uploads a content item (and its associated files and thumbnails) and adds it to a cloud
    /// channel.
    /// </summary>
    public class PublishJob : UploadJob
    {
        public Content Content { get; set; }

        public Guid CloudChannelId { get; set; }

        public Guid SourceChannelId { get; set; }

        public string SourceChannelName { get; set; }

        public ChannelTypeEnum PublishType { get; set; }

        protected override Task Upload(ICloudService cloudService)
        {
            return cloudService.PerformPublishJobUpload(this);
        }
    }

    /// <summary>
    /// Uploads new thumbnails of a content item that is already in the cloud.
    /// </summary>
    public class UploadThumbnailJob : UploadJob
    {
        public Content Content { get; set; }

        public Guid ChannelId { get; set; }

        public string ChannelName { get; set; }

        protected override Task Upload(ICloudService cloudService)
        {
            return cloudService.PerformThumbnailJobUpload(this);
        }
    }
}

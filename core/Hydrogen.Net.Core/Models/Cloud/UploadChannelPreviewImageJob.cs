using System;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Core.Models.Cloud
{
    /// <summary>
    /// Uploads the preview image of a channel and sets it on the channel.
    /// </summary>
    public class UploadChannelPreviewImageJob : UploadJob
    {
        public string PreviewImageLocation { get; set; }

        public Guid ChannelId { get; set; }

        protected override Task Upload(ICloudService cloudService)
        {
            return cloudService.PerformChannelPreviewImageJobUpload(this);
        }
    }
}

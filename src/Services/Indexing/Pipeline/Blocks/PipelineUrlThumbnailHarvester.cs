using System;
using System.Threading.Tasks.Dataflow;
using Common.Logging;
using Hydrogen.Net.Helpers;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Blocks
{
    /// <summary>
    /// Sets the item's SmallThumbnail to the page's preview image URL: the YouTube image for a
    /// YouTube link, otherwise the open graph image, the twitter image or the image_src link of
    /// the page, made absolute against the page address. A page without one keeps none.
    /// </summary>
    internal class PipelineUrlThumbnailHarvester
    {
        private static readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");

        private static readonly string[] PREVIEW_XPATHS =
        {
            "//meta[@property='og:image']",
            "//meta[@property='og:image:url']",
            "//meta[@name='twitter:image']",
            "//meta[@name='twitter:image:src']",
            "//link[@rel='image_src']",
        };

        static public TransformBlock<IndexPipelineItem<Uri, Uri>, IndexPipelineItem<Uri, Uri>> BuildBlock()
        {
            return new TransformBlock<IndexPipelineItem<Uri, Uri>, IndexPipelineItem<Uri, Uri>>(
                new PipelineUrlThumbnailHarvester().HarvestThumbnail,
                new ExecutionDataflowBlockOptions
                {
                    NameFormat = "Transform Url Thumbnail",
                    BoundedCapacity = 10,
                    MaxDegreeOfParallelism = 20,
                    MaxMessagesPerTask = 20,
                });
        }

        public IndexPipelineItem<Uri, Uri> HarvestThumbnail(IndexPipelineItem<Uri, Uri> item)
        {
            if (item.HasError)
            {
                return item;
            }

            try
            {
                if (ThumbnailHelper.IsYouTubeUrl(item.FileInfo.OriginalString))
                {
                    item.SmallThumbnail = ThumbnailHelper.ExtractYoutubeThumbnail(item.FileInfo.OriginalString);
                    return item;
                }

                if (item.Document == null)
                {
                    return item;
                }

                foreach (var xpath in PREVIEW_XPATHS)
                {
                    var node = item.Document.DocumentNode.SelectSingleNode(xpath);
                    var value = node == null ? null : (node.GetAttributeValue("content", null) ?? node.GetAttributeValue("href", null));
                    Uri previewUri;
                    if (!string.IsNullOrWhiteSpace(value) && Uri.TryCreate(item.FileInfo, System.Web.HttpUtility.HtmlDecode(value.Trim()), out previewUri))
                    {
                        item.SmallThumbnail = previewUri.AbsoluteUri;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Debug(ex);
            }

            return item;
        }
    }
}

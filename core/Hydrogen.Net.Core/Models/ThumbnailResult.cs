namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// The small and large preview made for a content item.
    /// </summary>
    public class ThumbnailResult
    {
        public VirtualThumbnail SmallPreview { get; set; }

        public VirtualThumbnail LargePreview { get; set; }
    }

    /// <summary>
    /// A preview image in memory and the file extensions it is saved and uploaded with.
    /// </summary>
    public class VirtualThumbnail
    {
        /// <summary>
        /// The image (a bitmap source), or null when none could be made.
        /// </summary>
        public object Value { get; set; }

        public string Extension { get; set; }

        public string UploadExtension { get; set; }

        public bool HasTransparency { get; set; }
    }

    /// <summary>
    /// The preview image of a channel.
    /// </summary>
    public class ChannelPreviewResult
    {
        public VirtualThumbnail Value { get; set; }
    }

    /// <summary>
    /// A thumbnail loaded for a palette item, and the URL it came from.
    /// </summary>
    public class GetThumbnailResult
    {
        public object Bitmap { get; set; }

        public string Url { get; set; }
    }
}

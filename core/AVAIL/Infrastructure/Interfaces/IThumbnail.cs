namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Preview images of a content item.
    /// </summary>
    public interface IThumbnail
    {
        string SmallPreview { get; set; }

        string LargePreview { get; set; }

        void CacheThumbnail(ThumbnailType thumbnailType, object bitmap, string url);
    }
}

using System.Collections.Concurrent;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// The preview image locations of a content item, and the images already loaded for it.
    /// </summary>
    public class Thumbnail : IThumbnail
    {
        private readonly ConcurrentDictionary<ThumbnailType, CachedThumbnail> mCache = new ConcurrentDictionary<ThumbnailType, CachedThumbnail>();

        public string SmallPreview { get; set; }

        public string LargePreview { get; set; }

        public void CacheThumbnail(ThumbnailType thumbnailType, object bitmap, string url)
        {
            mCache[thumbnailType] = new CachedThumbnail { Bitmap = bitmap, Url = url };
        }

        private class CachedThumbnail
        {
            public object Bitmap { get; set; }

            public string Url { get; set; }
        }
    }
}

using System;

namespace Hydrogen.Net.Core.Models.Download
{
    /// <summary>
    /// A local copy of a content item (row of content_cache_item in content_cache.db).
    /// </summary>
    public class ContentCacheItem
    {
        public Guid Id { get; set; }

        public string Path { get; set; }

        public string SHA256Hash { get; set; }
    }
}

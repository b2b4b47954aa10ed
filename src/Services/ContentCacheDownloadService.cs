using System.IO;
using System.Linq;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.DataAccess.Interfaces;

namespace Hydrogen.Net.Services
{
    /// <summary>
    /// Points content at a local copy kept in the content cache database (content_cache.db).
    /// </summary>
    public class DownloadService : IDownloadService
    {
        private readonly IContentCacheClient mContentCacheClient;

        public DownloadService(IContentCacheClient contentCacheClient)
        {
            mContentCacheClient = contentCacheClient;
        }

        /// <summary>
        /// When the cache holds a file with the content's hash that still exists, the content's
        /// IndexPath is set to that file; otherwise the content is returned unchanged.
        /// </summary>
        public IContent GetContentFromCache(IContent content)
        {
            var hash = content?.Avaid;
            if (content is Content item && !string.IsNullOrEmpty(hash))
            {
                lock (mContentCacheClient)
                {
                    var cached = mContentCacheClient.ContentCacheRepository.Get(c => c.SHA256Hash == hash)
                        .ToList().FirstOrDefault(c => File.Exists(c.Path));
                    if (cached != null)
                    {
                        item.IndexPath = cached.Path;
                    }
                }
            }

            return content;
        }
    }
}

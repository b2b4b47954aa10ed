using System;
using Hydrogen.Net.Core.Models.Download;

namespace Hydrogen.Net.DataAccess.Interfaces
{
    /// <summary>
    /// The local copies of downloaded content (content_cache.db).
    /// </summary>
    public interface IContentCacheClient : IClient, IDisposable
    {
        IGenericRepository<Guid, ContentCacheItem> ContentCacheRepository { get; }
    }
}

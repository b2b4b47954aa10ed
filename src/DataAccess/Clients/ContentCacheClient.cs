/*
 * Opens a database context on a content_cache.db file under the user's local application data
 * folder and exposes a repository of cached content items over it, created on first use. Save and
 * SaveAsync pass straight through to the context, and Dispose releases it once.
 */
using System;
using System.Threading.Tasks;
using Hydrogen.Net.Core.Models.Download;
using Hydrogen.Net.DataAccess.Context;
using Hydrogen.Net.DataAccess.Interfaces;
using Hydrogen.Net.DataAccess.Repositories;

namespace Hydrogen.Net.DataAccess.Clients
{
    public sealed class ContentCacheClient : IContentCacheClient, IDisposable
    {
        private readonly ContentCacheContext _context;
        private bool _disposed;
        private IGenericRepository<Guid, ContentCacheItem> _contentCacheRepository;

        public IGenericRepository<Guid, ContentCacheItem> ContentCacheRepository
        {
            get
            {
                // Built only on first read, so a client that never touches the cache repository
                // never creates one.
                if (_contentCacheRepository == null)
                {
                    _contentCacheRepository = new GenericRepository<Guid, ContentCacheItem>(_context);
                }

                return _contentCacheRepository;
            }
        }

        public ContentCacheClient()
        {
            // On Windows this resolves to a path such as AppData\Local\AVAIL\content_cache.db
            // inside the user's profile.
            _context = new ContentCacheContext(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "AVAIL", "content_cache.db"));
            _disposed = false;
        }

        public void Save()
        {
            _context.SaveChanges();
        }

        public Task SaveAsync()
        {
            return _context.SaveChangesAsync();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _context.Dispose();
                }
            }

            _disposed = true;
        }
    }
}

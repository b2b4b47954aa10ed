/*
 * Gives callers one database context opened on the avail.db file and hands out repositories for
 * local and plugin credentials over it. Each repository is built on first access and then kept.
 * Both repositories share the same context, so changes queued through either are written together
 * by one Save or SaveAsync call. Disposing the client disposes that context.
 */
using System;
using System.Threading.Tasks;
using AVAIL.Infrastructure;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.DataAccess.Context;
using Hydrogen.Net.DataAccess.Interfaces;
using Hydrogen.Net.DataAccess.Repositories;

namespace Hydrogen.Net.DataAccess.Clients
{
    public sealed class AvailClient : IAvailClient, IClient, IDisposable
    {
        private readonly AvailContext _context;
        private bool _disposed;
        /// <summary>
        /// Stays null until the matching property is first read.
        /// </summary>
        private IGenericRepository<Guid, LocalCredentials> _credentialsRepository;
        private IGenericRepository<Guid, PluginCredentials> _pluginCredentialsRepository;

        public IGenericRepository<Guid, LocalCredentials> CredentialsRepository
        {
            get
            {
                // Creates the repository once; later reads return the same instance, bound to the
                // shared context.
                if (_credentialsRepository == null)
                {
                    _credentialsRepository = new GenericRepository<Guid, LocalCredentials>(_context);
                }

                return _credentialsRepository;
            }
        }

        public IGenericRepository<Guid, PluginCredentials> PluginCredentialsRepository
        {
            get
            {
                if (_pluginCredentialsRepository == null)
                {
                    _pluginCredentialsRepository = new GenericRepository<Guid, PluginCredentials>(_context);
                }

                return _pluginCredentialsRepository;
            }
        }

        public AvailClient()
        {
            _context = new AvailContext(Utility.Environment.AvailAppData("avail.db"));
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

        /// <summary>
        /// The disposal body runs only once; a second call finds the flag already set and does
        /// nothing.
        /// </summary>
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

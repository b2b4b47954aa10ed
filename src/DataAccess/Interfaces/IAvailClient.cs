/*
 * Gives access to the two credential tables of the local store. Changes go through the
 * repositories and are written by Save or SaveAsync.
 */
using System;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.DataAccess.Interfaces
{
    /// <summary>
    /// The stored sign-in credentials (avail.db).
    /// </summary>
    public interface IAvailClient : IClient, IDisposable
    {
        IGenericRepository<Guid, LocalCredentials> CredentialsRepository { get; }

        IGenericRepository<Guid, PluginCredentials> PluginCredentialsRepository { get; }
    }
}

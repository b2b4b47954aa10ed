/*
 * Fetches the key card layouts that belong to one channel, given by its id, asynchronously and
 * with optional cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Reads key card layouts.
    /// </summary>
    public interface IKeyCardsService
    {
        Task<IEnumerable<KeyCardLayout>> GetLayoutsByChannel(Guid channelId, CancellationToken ct = default);
    }
}

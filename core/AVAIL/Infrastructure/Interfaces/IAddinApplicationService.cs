/*
 * Declares async reads of add-in applications, either one by id or all of them, and of the channel
 * groups an application is linked to. It also declares calls that replace, add or remove those
 * links, and each call takes an optional cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Reads add-in applications and their channel groups.
    /// </summary>
    public interface IAddinApplicationService
    {
        Task<IEnumerable<ChannelGroup>> GetChannelGroupsAsync(Guid appId, CancellationToken ct = default(CancellationToken));

        Task<AddinApplication> GetAsync(Guid appId, CancellationToken ct = default(CancellationToken));

        Task<IEnumerable<AddinApplication>> GetAsync(CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Unlike the add and remove calls, this one takes a whole AddinApplication along with the
        /// add-in id.
        /// </summary>
        Task<bool> UpdateChannelGroupsAsync(Guid addinId, AddinApplication application, CancellationToken ct = default(CancellationToken));

        Task<bool> AddChannelGroupAsync(Guid addinId, Guid channelGroupId, CancellationToken ct = default(CancellationToken));

        Task<bool> RemoveChannelGroupAsync(Guid addinId, Guid channelGroupId, CancellationToken ct = default(CancellationToken));
    }
}

/*
 * Declares async operations on channel groups: listing all of them, reading one by id, creating,
 * updating, deleting, adding or removing a channel, and finding the add-in applications linked to
 * a group. Channel membership changes come in two forms. One takes the group and channel objects,
 * and the other takes only their ids. Both forms return a ChannelGroup.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Reads and changes channel groups.
    /// </summary>
    public interface IChannelGroupService
    {
        Task<IEnumerable<ChannelGroup>> GetChannelGroupsAsync(CancellationToken ct = default(CancellationToken));

        Task<ChannelGroup> GetChannelGroupAsync(Guid groupId, CancellationToken ct = default(CancellationToken));

        Task<ChannelGroup> CreateChannelGroupAsync(ChannelGroup channelGroup, CancellationToken ct = default(CancellationToken));

        Task<ChannelGroup> UpdateChannelGroupAsync(ChannelGroup channelGroup, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Deleting returns a bool instead of the group, because no group is left to hand back.
        /// </summary>
        Task<bool> DeleteChannelGroupAsync(Guid groupId, CancellationToken ct = default(CancellationToken));

        Task<ChannelGroup> AddChannelAsync(ChannelGroup group, IChannel channel, CancellationToken ct = default(CancellationToken));

        Task<ChannelGroup> AddChannelAsync(Guid groupId, Guid channelId, CancellationToken ct = default(CancellationToken));

        Task<ChannelGroup> RemoveChannelAsync(ChannelGroup group, IChannel channel, CancellationToken ct = default(CancellationToken));

        Task<ChannelGroup> RemoveChannelAsync(Guid groupId, Guid channelId, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Goes from a group id to AddinApplication objects, and their ChannelGroupIds lists link
        /// them back to groups.
        /// </summary>
        Task<IEnumerable<AddinApplication>> GetApplicationsAsync(Guid groupId, CancellationToken ct = default(CancellationToken));
    }
}

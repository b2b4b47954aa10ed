// Stand-in for the content server's client library (Avail.WebAPI.SDK): channel groups and the
// add-in applications they are given to, kept in the server stand-in's store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure;
using Avail.WebAPI.SDK.Server;

namespace Avail.WebAPI.SDK.Clients
{
    public class ChannelGroupsClient : ClientBase
    {
        internal ChannelGroupsClient(AvailClient client) : base(client, "ChannelGroups")
        {
        }

        public Task<IEnumerable<ChannelGroup>> GetChannelGroupsAsync(CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) => (IEnumerable<ChannelGroup>)d.ChannelGroups.Select(g => Map.Copy(g)).ToList(), ct);
        }

        public Task<ChannelGroup> GetChannelGroupAsync(Guid groupId, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) => Map.Copy(Group(d, groupId)), ct);
        }

        /// <summary>
        /// Stores a new group (a new id when it has none); its channels must exist.
        /// </summary>
        public Task<ChannelGroup> CreateChannelGroupAsync(ChannelGroup channelGroup, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                if (channelGroup == null)
                {
                    throw ServerErrors.BadRequest("No channel group given.");
                }

                var group = Map.Copy(channelGroup);
                group.Id = group.Id == Guid.Empty ? Guid.NewGuid() : group.Id;
                if (d.ChannelGroups.Any(g => g.Id == group.Id))
                {
                    throw ServerErrors.Conflict("Channel group " + group.Id + " exists already.");
                }

                group.ChannelIds = CheckedChannels(d, group.ChannelIds);
                d.ChannelGroups.Add(group);
                return Map.Copy(group);
            }, ct);
        }

        public Task<ChannelGroup> UpdateChannelGroupAsync(ChannelGroup channelGroup, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                if (channelGroup == null)
                {
                    throw ServerErrors.BadRequest("No channel group given.");
                }

                var group = Group(d, channelGroup.Id);
                group.Name = channelGroup.Name;
                group.ChannelIds = CheckedChannels(d, channelGroup.ChannelIds);
                return Map.Copy(group);
            }, ct);
        }

        /// <summary>
        /// Deletes the group and takes it from the applications it was given to.
        /// </summary>
        public Task DeleteChannelGroupAsync(Guid groupId, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                d.ChannelGroups.Remove(Group(d, groupId));
                foreach (var application in d.Applications)
                {
                    application.ChannelGroupIds.Remove(groupId);
                }
            }, ct);
        }

        public Task<ChannelGroup> AddChannelAsync(Guid groupId, Guid channelId, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var group = Group(d, groupId);
                Access.Channel(d, channelId);
                if (!group.ChannelIds.Contains(channelId))
                {
                    group.ChannelIds.Add(channelId);
                }

                return Map.Copy(group);
            }, ct);
        }

        public Task<ChannelGroup> RemoveChannelAsync(Guid groupId, Guid channelId, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var group = Group(d, groupId);
                if (!group.ChannelIds.Remove(channelId))
                {
                    throw ServerErrors.NotFound("Channel " + channelId + " in channel group " + groupId);
                }

                return Map.Copy(group);
            }, ct);
        }

        /// <summary>
        /// The applications the group is given to.
        /// </summary>
        public Task<IEnumerable<AddinApplication>> GetApplicationsAsync(Guid groupId, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) =>
            {
                Group(d, groupId);
                return (IEnumerable<AddinApplication>)d.Applications
                    .Where(a => a.ChannelGroupIds.Contains(groupId))
                    .Select(a => Map.Copy(a))
                    .ToList();
            }, ct);
        }

        internal static ChannelGroup Group(ServerData data, Guid groupId)
        {
            var group = data.ChannelGroups.FirstOrDefault(g => g.Id == groupId);
            if (group == null)
            {
                throw ServerErrors.NotFound("Channel group " + groupId);
            }

            return group;
        }

        private static List<Guid> CheckedChannels(ServerData data, IEnumerable<Guid> channelIds)
        {
            var ids = (channelIds ?? Enumerable.Empty<Guid>()).Distinct().ToList();
            foreach (var id in ids)
            {
                Access.Channel(data, id);
            }

            return ids;
        }
    }

    public class ApplicationsClient : ClientBase
    {
        internal ApplicationsClient(AvailClient client) : base(client, "Applications")
        {
        }

        public Task<IEnumerable<ChannelGroup>> GetChannelGroupsAsync(Guid appId, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) =>
            {
                var application = Application(d, appId);
                return (IEnumerable<ChannelGroup>)d.ChannelGroups
                    .Where(g => application.ChannelGroupIds.Contains(g.Id))
                    .Select(g => Map.Copy(g))
                    .ToList();
            }, ct);
        }

        public Task<AddinApplication> GetAsync(Guid appId, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) => Map.Copy(Application(d, appId)), ct);
        }

        public Task<IEnumerable<AddinApplication>> GetAsync(CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) => (IEnumerable<AddinApplication>)d.Applications.Select(a => Map.Copy(a)).ToList(), ct);
        }

        /// <summary>
        /// Gives the application exactly the groups <paramref name="application"/> names.
        /// </summary>
        public Task UpdateChannelGroupsAsync(Guid addinId, AddinApplication application, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                if (application == null)
                {
                    throw ServerErrors.BadRequest("No application given.");
                }

                var stored = Application(d, addinId);
                var groupIds = (application.ChannelGroupIds ?? new List<Guid>()).Distinct().ToList();
                foreach (var groupId in groupIds)
                {
                    ChannelGroupsClient.Group(d, groupId);
                }

                stored.ChannelGroupIds = groupIds;
            }, ct);
        }

        public Task AddChannelGroupAsync(Guid addinId, Guid channelGroupId, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var application = Application(d, addinId);
                ChannelGroupsClient.Group(d, channelGroupId);
                if (!application.ChannelGroupIds.Contains(channelGroupId))
                {
                    application.ChannelGroupIds.Add(channelGroupId);
                }
            }, ct);
        }

        public Task RemoveChannelGroupAsync(Guid addinId, Guid channelGroupId, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                if (!Application(d, addinId).ChannelGroupIds.Remove(channelGroupId))
                {
                    throw ServerErrors.NotFound("Channel group " + channelGroupId + " of application " + addinId);
                }
            }, ct);
        }

        private static AddinApplication Application(ServerData data, Guid appId)
        {
            var application = data.Applications.FirstOrDefault(a => a.Id == appId);
            if (application == null)
            {
                throw ServerErrors.NotFound("Application " + appId);
            }

            return application;
        }
    }
}

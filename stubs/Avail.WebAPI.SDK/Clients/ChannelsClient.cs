// Stand-in for the content server's client library (Avail.WebAPI.SDK): channels, the caller's
// permissions on them (claims), their content and tags, kept in the server stand-in's store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Models;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.Core.Models;

namespace Avail.WebAPI.SDK.Clients
{
    public class ChannelsClient : ClientBase
    {
        private const string AUTHENTICATION_TYPE = "AvailChannel";

        internal ChannelsClient(AvailClient client) : base(client, "Channels")
        {
        }

        /// <summary>
        /// The caller's permissions on the channel: Permission claims "Channel.&lt;id&gt;.&lt;Action&gt;".
        /// </summary>
        public ClaimsIdentity GetClaims(IChannel channel)
        {
            return Task.Run(() => GetClaimsAsync(channel)).GetAwaiter().GetResult();
        }

        public Task<ClaimsIdentity> GetClaimsAsync(IChannel channel, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) =>
                new ClaimsIdentity(Access.Claims(Access.VisibleChannel(d, user, Access.IdOf(channel)), user), AUTHENTICATION_TYPE), ct);
        }

        /// <summary>
        /// The channel with the caller's claims.
        /// </summary>
        public Task<IChannel> GetChannelAsync(Guid channelId, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) => (IChannel)Map.ToChannel(Access.VisibleChannel(d, user, channelId), user), ct);
        }

        /// <summary>
        /// The channels the caller sees (member of, or global), each with the caller's claims.
        /// </summary>
        public Task<IEnumerable<IChannel>> GetChannelsAsync(CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) => (IEnumerable<IChannel>)d.Channels
                .Where(c => Access.IsVisible(c, user))
                .Select(c => (IChannel)Map.ToChannel(c, user))
                .ToList(), ct);
        }

        public Task<int> GetContentCountAsync(Guid channelId, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) =>
            {
                Access.VisibleChannel(d, user, channelId);
                return d.Content.Count(c => c.ChannelIds.Contains(channelId));
            }, ct);
        }

        /// <summary>
        /// Adds indexed items to the channel (needs IndexContent). An item already known by its hash
        /// (or, without a hash, by its first location) gains the channel, its new locations, tags,
        /// metadata and previews; others become new items. Each item leaves the channels it names
        /// in ChannelsToRemove.
        /// </summary>
        public Task<bool> AddContentAsync(IIndexChannel channel, IEnumerable<IIndexContent> content, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var channelId = Access.ChannelFor(d, user, Access.IdOf(channel), "IndexContent").Id;
                foreach (var item in content ?? Enumerable.Empty<IIndexContent>())
                {
                    var indexed = item as IndexContent;
                    if (indexed == null)
                    {
                        throw ServerErrors.BadRequest("Content to add must be IndexContent.");
                    }

                    var record = Store(d, indexed);
                    if (!record.ChannelIds.Contains(channelId))
                    {
                        record.ChannelIds.Add(channelId);
                    }

                    foreach (var tag in indexed.TagsToAdd.Where(t => t.Key != null))
                    {
                        if (!record.Parameters.Any(p => p.ChannelId == channelId && Map.SameTag(p, tag.Key, tag.Value)))
                        {
                            record.Parameters.Add(new ParameterRecord { Key = tag.Key, Value = tag.Value, ChannelId = channelId });
                        }
                    }

                    foreach (var leave in indexed.ChannelsToRemove ?? Enumerable.Empty<IIndexChannel>())
                    {
                        if (leave != null && leave.Id != channelId)
                        {
                            record.ChannelIds.Remove(leave.Id);
                        }
                    }
                }

                return true;
            }, ct);
        }

        /// <summary>
        /// The tags used by the channel's content (distinct key and value); with
        /// <paramref name="keyRestricted"/> only those of the keys the channel restricts. 204 when
        /// there are none.
        /// </summary>
        public Task<IEnumerable<ChannelParameter>> GetParametersAsync(IChannel channel, bool keyRestricted, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) =>
            {
                var record = Access.VisibleChannel(d, user, Access.IdOf(channel));
                var parameters = TagsInChannel(d, record.Id)
                    .Where(p => !keyRestricted || record.RestrictedKeys.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                    .GroupBy(p => new { Key = p.Key.ToLowerInvariant(), p.Value })
                    .Select(g => new ChannelParameter { Key = g.First().Key, Value = g.Key.Value })
                    .ToList();
                if (!parameters.Any())
                {
                    throw ServerErrors.NoContent("Channel " + record.Id + " has no tags.");
                }

                return (IEnumerable<ChannelParameter>)parameters;
            }, ct);
        }

        /// <summary>
        /// The tags of one item of the channel (those set in the channel and the item's own).
        /// </summary>
        public Task<IEnumerable<Parameter>> GetParametersAsync(IChannel channel, Guid contentId, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) =>
            {
                var channelId = Access.VisibleChannel(d, user, Access.IdOf(channel)).Id;
                var content = d.Content.FirstOrDefault(c => c.Id == contentId && c.ChannelIds.Contains(channelId));
                if (content == null)
                {
                    throw ServerErrors.NotFound("Content " + contentId + " in channel " + channelId);
                }

                return (IEnumerable<Parameter>)content.Parameters
                    .Where(p => p.ChannelId == null || p.ChannelId == channelId)
                    .Select(Map.ToParameter)
                    .ToList();
            }, ct);
        }

        /// <summary>
        /// Removes the tag (key and value) from every item of the channel (needs AddTag).
        /// </summary>
        public Task DeleteParameterForAllContentInChannelAsync(IChannel channel, IParameter parameter, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var channelId = Access.ChannelFor(d, user, Access.IdOf(channel), "AddTag").Id;
                if (parameter == null)
                {
                    throw ServerErrors.BadRequest("No tag given.");
                }

                var removed = d.Content
                    .Where(c => c.ChannelIds.Contains(channelId))
                    .Sum(c => c.Parameters.RemoveAll(p => (p.ChannelId == null || p.ChannelId == channelId) && Map.SameTag(p, parameter.Key, parameter.Value)));
                if (removed == 0)
                {
                    throw ServerErrors.NotFound("Tag " + parameter.Key + "=" + parameter.Value + " in channel " + channelId);
                }
            }, ct);
        }

        /// <summary>
        /// Sets the channel's preview image (needs Edit).
        /// </summary>
        public Task UpdateChannelPreviewImageAsync(Guid channelId, string s3Location, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var channel = Access.ChannelFor(d, user, channelId, "Edit");
                channel.PreviewImage = s3Location;
                channel.DateModified = DateTime.UtcNow;
            }, ct);
        }

        internal static IEnumerable<ParameterRecord> TagsInChannel(ServerData data, Guid channelId)
        {
            return data.Content
                .Where(c => c.ChannelIds.Contains(channelId))
                .SelectMany(c => c.Parameters)
                .Where(p => p.Key != null && (p.ChannelId == null || p.ChannelId == channelId));
        }

        /// <summary>
        /// The record of an indexed item, made or brought up to date.
        /// </summary>
        private static ContentRecord Store(ServerData data, IndexContent item)
        {
            var locations = item.Locations.Where(l => !string.IsNullOrEmpty(l?.Value)).Select(l => l.Value).ToList();
            var record = !string.IsNullOrEmpty(item.SHA256Hash)
                ? data.Content.FirstOrDefault(c => c.Avaid == item.SHA256Hash)
                : data.Content.FirstOrDefault(c => locations.Any() && c.Locations.Any(l => Map.SamePath(l, locations[0])));
            var now = DateTime.UtcNow;
            if (record == null)
            {
                record = new ContentRecord
                {
                    Id = Guid.NewGuid(),
                    Avaid = item.SHA256Hash,
                    IndexPath = locations.FirstOrDefault(),
                    DateCreated = item.DateCreated == default(DateTime) ? now : item.DateCreated
                };
                data.Content.Add(record);
            }

            record.Title = string.IsNullOrEmpty(item.Title) ? record.Title : item.Title;
            record.DateModified = item.DateModified == default(DateTime) ? now : item.DateModified;
            foreach (var location in locations.Where(l => !record.Locations.Any(r => Map.SamePath(r, l))))
            {
                record.Locations.Add(location);
            }

            foreach (var metadata in item.Metadata.Where(m => m != null))
            {
                record.Metadata.RemoveAll(m => string.Equals(m.Owner, metadata.Owner, StringComparison.OrdinalIgnoreCase));
                record.Metadata.Add(Map.Copy(metadata));
            }

            if (item.Thumbnail != null)
            {
                record.Thumbnail = new Thumbnail { SmallPreview = item.Thumbnail.SmallPreview, LargePreview = item.Thumbnail.LargePreview };
            }

            return record;
        }
    }
}

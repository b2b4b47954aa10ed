// Stand-in for the content server: the HTTP errors it answers with, who may see and change
// what, and how its records become the models the client library hands out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Claims;
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Exceptions;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.Core.Models;
using Newtonsoft.Json;

namespace Avail.WebAPI.SDK.Clients
{
    internal static class ServerErrors
    {
        public static AvailWebException NotFound(string what)
        {
            return new AvailWebException(HttpStatusCode.NotFound, "Not Found", what + " was not found.");
        }

        public static AvailWebException Forbidden(string what)
        {
            return new AvailWebException(HttpStatusCode.Forbidden, "Forbidden", what);
        }

        public static AvailWebException BadRequest(string what)
        {
            return new AvailWebException(HttpStatusCode.BadRequest, "Bad Request", what);
        }

        public static AvailWebException Conflict(string what)
        {
            return new AvailWebException(HttpStatusCode.Conflict, "Conflict", what);
        }

        public static AvailWebException MethodNotAllowed(string call)
        {
            return new AvailWebException(HttpStatusCode.MethodNotAllowed, "Method Not Allowed", "The server does not serve " + call + ".");
        }

        public static AvailWebException NoContent(string what)
        {
            return new AvailWebException(HttpStatusCode.NoContent, "No Content", what);
        }
    }

    /// <summary>
    /// Channel membership and the actions members may take.
    /// </summary>
    internal static class Access
    {
        public const string PERMISSION = "Permission";

        /// <summary>
        /// The actions the user may take in the channel (its permissions plus the channel's
        /// states), or null when the user is not a member.
        /// </summary>
        public static List<string> ActionsOf(ChannelRecord channel, UserRecord user)
        {
            var entry = channel.Permissions.FirstOrDefault(p =>
                string.Equals(p.Key, user.Id.ToString(), StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(user.Email) && string.Equals(p.Key, user.Email, StringComparison.OrdinalIgnoreCase)));
            if (entry.Key == null)
            {
                return null;
            }

            return (entry.Value ?? new List<string>()).Concat(channel.Flags).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static bool IsMember(ChannelRecord channel, UserRecord user)
        {
            return ActionsOf(channel, user) != null;
        }

        public static bool Can(ChannelRecord channel, UserRecord user, string action)
        {
            var actions = ActionsOf(channel, user);
            return actions != null && actions.Contains(action, StringComparer.OrdinalIgnoreCase);
        }

        public static IEnumerable<Claim> Claims(ChannelRecord channel, UserRecord user)
        {
            return (ActionsOf(channel, user) ?? new List<string>())
                .Select(a => new Claim(PERMISSION, "Channel." + channel.Id + "." + a));
        }

        public static ChannelRecord Channel(ServerData data, Guid channelId)
        {
            var channel = data.Channels.FirstOrDefault(c => c.Id == channelId);
            if (channel == null)
            {
                throw ServerErrors.NotFound("Channel " + channelId);
            }

            return channel;
        }

        /// <summary>
        /// A member sees the channel; everyone sees a global channel.
        /// </summary>
        public static bool IsVisible(ChannelRecord channel, UserRecord user)
        {
            return channel.IsGlobal || IsMember(channel, user);
        }

        /// <summary>
        /// The channel, when the user sees it (404 unknown, 403 not visible).
        /// </summary>
        public static ChannelRecord VisibleChannel(ServerData data, UserRecord user, Guid channelId)
        {
            var channel = Channel(data, channelId);
            if (!IsVisible(channel, user))
            {
                throw ServerErrors.Forbidden("The user may not see channel " + channelId + ".");
            }

            return channel;
        }

        /// <summary>
        /// The channel, when the user may take <paramref name="action"/> in it (404, 403).
        /// </summary>
        public static ChannelRecord ChannelFor(ServerData data, UserRecord user, Guid channelId, string action)
        {
            var channel = VisibleChannel(data, user, channelId);
            if (!Can(channel, user, action))
            {
                throw ServerErrors.Forbidden("The user may not " + action + " in channel " + channelId + ".");
            }

            return channel;
        }

        /// <summary>
        /// True when the item is in a channel the user sees, or in no channel at all.
        /// </summary>
        public static bool CanSee(ServerData data, UserRecord user, ContentRecord content)
        {
            return !content.ChannelIds.Any() ||
                   data.Channels.Any(c => content.ChannelIds.Contains(c.Id) && IsVisible(c, user));
        }

        /// <summary>
        /// True when the user may take <paramref name="action"/> in one of the item's channels.
        /// </summary>
        public static bool CanInAnyChannel(ServerData data, UserRecord user, ContentRecord content, string action)
        {
            return data.Channels.Any(c => content.ChannelIds.Contains(c.Id) && Can(c, user, action));
        }

        /// <summary>
        /// The item, when the user can see it (404 unknown, 403 not visible).
        /// </summary>
        public static ContentRecord Content(ServerData data, UserRecord user, Guid contentId)
        {
            var content = data.Content.FirstOrDefault(c => c.Id == contentId);
            if (content == null)
            {
                throw ServerErrors.NotFound("Content " + contentId);
            }

            if (!CanSee(data, user, content))
            {
                throw ServerErrors.Forbidden("The user may not see content " + contentId + ".");
            }

            return content;
        }

        /// <summary>
        /// The item, when the user may take <paramref name="action"/> in one of its channels.
        /// </summary>
        public static ContentRecord ContentFor(ServerData data, UserRecord user, Guid contentId, string action)
        {
            var content = Content(data, user, contentId);
            if (!CanInAnyChannel(data, user, content, action))
            {
                throw ServerErrors.Forbidden("The user may not " + action + " content " + contentId + ".");
            }

            return content;
        }

        /// <summary>
        /// The id of a model the caller sent (400 when it is not given).
        /// </summary>
        public static Guid IdOf(IContent content)
        {
            if (content == null)
            {
                throw ServerErrors.BadRequest("No content given.");
            }

            return content.Id;
        }

        public static Guid IdOf(IIndexChannel channel)
        {
            if (channel == null)
            {
                throw ServerErrors.BadRequest("No channel given.");
            }

            return channel.Id;
        }
    }

    /// <summary>
    /// Records to models. Every answer is a new object, so callers never share the store's state.
    /// </summary>
    internal static class Map
    {
        public static T Copy<T>(T value)
        {
            return value == null ? default(T) : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        public static Channel ToChannel(ChannelRecord r, UserRecord user)
        {
            return new Channel
            {
                Id = r.Id,
                Name = r.Name,
                Description = r.Description,
                Type = r.Type,
                PublishStatus = r.PublishStatus,
                CreatorUserId = r.CreatorUserId,
                AuthorName = r.AuthorName,
                UserEmail = r.UserEmail,
                DateCreated = r.DateCreated,
                DateModified = r.DateModified,
                DownloadLocation = r.DownloadLocation,
                PreviewImage = r.PreviewImage,
                IsGlobal = r.IsGlobal,
                SourceChannelId = r.SourceChannelId,
                CloudChannelId = r.CloudChannelId,
                Claims = Access.Claims(r, user).ToList()
            };
        }

        public static Content ToContent(ServerData data, ContentRecord r, UserRecord user)
        {
            return new Content
            {
                Id = r.Id,
                Avaid = r.Avaid,
                Title = r.Title,
                DisplayTitle = r.DisplayTitle ?? r.Title,
                IndexPath = r.IndexPath,
                Locations = r.Locations.Select(l => (ILocation)new Location { Value = l }).ToList(),
                Channels = data.Channels
                    .Where(c => r.ChannelIds.Contains(c.Id) && Access.IsVisible(c, user))
                    .Select(c => (IChannel)new Channel { Id = c.Id, Name = c.Name, Description = c.Description, Type = c.Type })
                    .ToList(),
                Parameters = r.Parameters.Select(p => (IParameter)ToParameter(p)).ToList(),
                Metadata = Copy(r.Metadata) ?? new List<OwnersMetadata>(),
                // An item always comes with its thumbnail, empty when it has no previews.
                Thumbnail = new Thumbnail { SmallPreview = r.Thumbnail?.SmallPreview, LargePreview = r.Thumbnail?.LargePreview }
            };
        }

        public static Parameter ToParameter(ParameterRecord p)
        {
            return new Parameter
            {
                Key = p.Key,
                Value = p.Value,
                IsGlobal = p.IsGlobal,
                Namespace = p.NamespaceId.HasValue ? new ParameterNamespace { Id = p.NamespaceId.Value } : null
            };
        }

        public static ParameterRecord ToRecord(IParameter parameter, Guid? channelId)
        {
            var model = parameter as Parameter;
            return new ParameterRecord
            {
                Key = parameter.Key,
                Value = parameter.Value,
                ChannelId = channelId,
                IsGlobal = model != null && model.IsGlobal,
                NamespaceId = model?.Namespace is ParameterNamespace ns ? ns.Id : (Guid?)null
            };
        }

        public static Comment ToComment(CommentRecord c, ContentRecord content)
        {
            return new Comment
            {
                Id = c.Id,
                AvailUserId = c.AvailUserId,
                IsSystem = c.IsSystem,
                Text = c.Text,
                DateCreated = c.DateCreated,
                Content = new Content { Id = content.Id, Avaid = content.Avaid, Title = content.Title }
            };
        }

        /// <summary>
        /// A comment the caller sent, as the server keeps it.
        /// </summary>
        public static CommentRecord ToRecord(Comment comment, UserRecord author, Guid? channelId)
        {
            return new CommentRecord
            {
                Id = comment.Id == Guid.Empty ? Guid.NewGuid() : comment.Id,
                AvailUserId = comment.AvailUserId ?? author.Id,
                ChannelId = channelId,
                Text = comment.Text,
                IsSystem = comment.IsSystem,
                DateCreated = DateTime.UtcNow
            };
        }

        public static bool SamePath(string a, string b)
        {
            return string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool SameTag(ParameterRecord p, string key, string value)
        {
            return string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase) && string.Equals(p.Value, value, StringComparison.Ordinal);
        }
    }
}

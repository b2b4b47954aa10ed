// Stand-in for the content server's client library (Avail.WebAPI.SDK): dynamic paths, key-card
// layouts, links and recent searches, kept in the server stand-in's store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Models;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Avail.WebAPI.SDK.Clients
{
    public class DynamicPathsClient : ClientBase
    {
        internal DynamicPathsClient(AvailClient client) : base(client, "DynamicPaths")
        {
        }

        public Task<IEnumerable<DynamicPathConfig>> GetDynamicPathConfigAsync(CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) => (IEnumerable<DynamicPathConfig>)d.DynamicPathConfig.Select(c => Map.Copy(c)).ToList(), ct);
        }

        /// <summary>
        /// Stores the paths: a path with a known id replaces it, one without an id gets a new one.
        /// </summary>
        public Task AddDynamicPathsAsync(IList<IDynamicPath> dynamicPaths, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                foreach (var path in (dynamicPaths ?? new List<IDynamicPath>()).Where(p => p != null))
                {
                    if (string.IsNullOrEmpty(path.Path))
                    {
                        throw ServerErrors.BadRequest("A dynamic path needs a path.");
                    }

                    var id = path.Id == Guid.Empty ? Guid.NewGuid() : path.Id;
                    d.DynamicPaths.RemoveAll(p => p.Id == id);
                    d.DynamicPaths.Add(new DynamicPath { Id = id, Path = path.Path });
                }
            }, ct);
        }

        public Task<IEnumerable<DynamicPath>> GetDynamicPathsAsync(CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) => (IEnumerable<DynamicPath>)d.DynamicPaths.Select(p => Map.Copy(p)).ToList(), ct);
        }
    }

    public class KeyCardsClient : ClientBase
    {
        internal KeyCardsClient(AvailClient client) : base(client, "KeyCards")
        {
        }

        /// <summary>
        /// The key-card layouts of a channel the caller sees (cards come without their Parent).
        /// </summary>
        public Task<List<KeyCardLayout>> GetByChannelIdAsync(Guid channelId, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) =>
            {
                Access.VisibleChannel(d, user, channelId);
                return d.KeyCardLayouts.Where(l => l.ChannelId == channelId).Select(l => Map.Copy(l)).ToList();
            }, ct);
        }
    }

    /// <summary>
    /// Links: a link is stored under a new id and answered by the URL AVAIL_SERVER_LINK_BASE/&lt;id&gt;
    /// (default base "avail://link"); GetLinkAsync takes the id or the URL's path.
    /// </summary>
    public class LinksClient : ClientBase
    {
        private const string DEFAULT_LINK_BASE = "avail://link";

        internal LinksClient(AvailClient client) : base(client, "Links")
        {
        }

        public Task<string> CreateLinkAsync(ILink link, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                if (link == null)
                {
                    throw ServerErrors.BadRequest("No link given.");
                }

                var record = new LinkRecord
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Type = link.GetType().FullName + ", " + link.GetType().Assembly.GetName().Name,
                    Data = JObject.FromObject(link),
                    CreatorUserId = user.Id,
                    DateCreated = DateTime.UtcNow
                };
                d.Links.Add(record);

                var linkBase = Environment.GetEnvironmentVariable("AVAIL_SERVER_LINK_BASE");
                return (string.IsNullOrWhiteSpace(linkBase) ? DEFAULT_LINK_BASE : linkBase.Trim()).TrimEnd('/') + "/" + record.Id;
            }, ct);
        }

        public Task<ILink> GetLinkAsync(string id, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) =>
            {
                var key = (id ?? string.Empty).Trim().TrimEnd('/');
                key = key.Substring(key.LastIndexOf('/') + 1);
                var record = d.Links.FirstOrDefault(l => string.Equals(l.Id, key, StringComparison.OrdinalIgnoreCase));
                var type = record == null ? null : Type.GetType(record.Type ?? string.Empty);
                if (record == null || type == null)
                {
                    throw ServerErrors.NotFound("Link " + id);
                }

                return (ILink)record.Data.ToObject(type);
            }, ct);
        }
    }

    public class RecentSearchesClient : ClientBase
    {
        internal RecentSearchesClient(AvailClient client) : base(client, "RecentSearches")
        {
        }

        /// <summary>
        /// The caller's latest searches (at most <paramref name="size"/>, newest first) in the
        /// channel (every channel when null) whose text begins with <paramref name="prefix"/>.
        /// </summary>
        public Task<List<RecentSearch>> GetRecentSearchesAsync(int size, string channelId, string prefix, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) => d.RecentSearches
                .Where(s => s.UserId == user.Id &&
                            (string.IsNullOrEmpty(channelId) || string.Equals(s.ChannelId, channelId, StringComparison.OrdinalIgnoreCase)) &&
                            (string.IsNullOrEmpty(prefix) || (s.SearchText ?? string.Empty).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(s => s.DateCreated)
                .Take(Math.Max(size, 0))
                .Select(s => new RecentSearch { Id = s.Id, ChannelId = s.ChannelId, SearchText = s.SearchText, DateCreated = s.DateCreated })
                .ToList(), ct);
        }

        public Task DeleteRecentSearch(RecentSearch recentSearch, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var id = recentSearch?.Id ?? Guid.Empty;
                if (d.RecentSearches.RemoveAll(s => s.Id == id && s.UserId == user.Id) == 0)
                {
                    throw ServerErrors.NotFound("Recent search " + id);
                }
            }, ct);
        }
    }
}

// Stand-in for the content server's client library (Avail.WebAPI.SDK): content items, their
// comments, tags, flags, locations, hashes, previews and related items, kept in the server
// stand-in's store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Models;
using AVAIL.Infrastructure.Models.Requests;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.Core.Models;

namespace Avail.WebAPI.SDK.Clients
{
    public class ContentClient : ClientBase
    {
        internal ContentClient(AvailClient client) : base(client, "Content")
        {
        }

        public Task<IContent> GetAsync(Guid id, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) => (IContent)Map.ToContent(d, Access.Content(d, user, id), user), ct);
        }

        /// <summary>
        /// An item reached through its relation with <paramref name="relatedContentId"/>: the
        /// relation must exist (either way) and the caller must see one of the two items.
        /// </summary>
        public Task<IContent> GetAsync(Guid id, Guid relatedContentId, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) =>
            {
                var content = d.Content.FirstOrDefault(c => c.Id == id);
                var related = d.Content.FirstOrDefault(c => c.Id == relatedContentId);
                if (content == null || related == null ||
                    (!content.Related.Any(r => r.TargetContentId == relatedContentId) && !related.Related.Any(r => r.TargetContentId == id)))
                {
                    throw ServerErrors.NotFound("Content " + id + " related to " + relatedContentId);
                }

                if (!Access.CanSee(d, user, content) && !Access.CanSee(d, user, related))
                {
                    throw ServerErrors.Forbidden("The user may not see content " + id + ".");
                }

                return (IContent)Map.ToContent(d, content, user);
            }, ct);
        }

        /// <summary>
        /// Adds the comment to the item, in the channel when one is given (the caller must see it
        /// and the item must be in it).
        /// </summary>
        public Task AddCommentAsync(IChannel channel, IContent content, IComment comment, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var record = Access.Content(d, user, Access.IdOf(content));
                var channelId = channel == null ? (Guid?)null : ChannelOf(d, user, record, channel.Id, null);
                var model = comment as Comment;
                if (model == null)
                {
                    throw ServerErrors.BadRequest("No comment given.");
                }

                record.Comments.Add(Map.ToRecord(model, user, channelId));
            }, ct);
        }

        /// <summary>
        /// Removes a comment; its author or a user who may Edit one of the item's channels may.
        /// </summary>
        public Task RemoveCommentAsync(IContent content, IComment comment, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var record = Access.Content(d, user, Access.IdOf(content));
                var commentId = (comment as Comment)?.Id ?? Guid.Empty;
                var stored = record.Comments.FirstOrDefault(c => c.Id == commentId);
                if (stored == null)
                {
                    throw ServerErrors.NotFound("Comment " + commentId + " of content " + record.Id);
                }

                if (stored.AvailUserId != user.Id && !Access.CanInAnyChannel(d, user, record, "Edit"))
                {
                    throw ServerErrors.Forbidden("The user may not remove comment " + commentId + ".");
                }

                record.Comments.Remove(stored);
            }, ct);
        }

        public Task<List<Comment>> GetCommentsAsync(IContent content, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) =>
            {
                var record = Access.Content(d, user, Access.IdOf(content));
                return record.Comments.OrderBy(c => c.DateCreated).Select(c => Map.ToComment(c, record)).ToList();
            }, ct);
        }

        /// <summary>
        /// Adds the tags to each item (needs AddTag in one of the item's channels).
        /// </summary>
        public Task AddParametersAsync(IList<IContent> content, IList<IParameter> parameters, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                foreach (var item in content ?? new List<IContent>())
                {
                    var record = Access.ContentFor(d, user, Access.IdOf(item), "AddTag");
                    foreach (var parameter in (parameters ?? new List<IParameter>()).Where(p => p?.Key != null))
                    {
                        if (!record.Parameters.Any(p => p.ChannelId == null && Map.SameTag(p, parameter.Key, parameter.Value)))
                        {
                            record.Parameters.Add(Map.ToRecord(parameter, null));
                        }
                    }

                    record.DateModified = DateTime.UtcNow;
                }
            }, ct);
        }

        /// <summary>
        /// Removes the tags (key and value) from the item (needs AddTag).
        /// </summary>
        public Task DeleteParametersAsync(IContent content, IList<IParameter> parameters, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var record = Access.ContentFor(d, user, Access.IdOf(content), "AddTag");
                var removed = (parameters ?? new List<IParameter>())
                    .Where(p => p != null)
                    .Sum(parameter => record.Parameters.RemoveAll(p => Map.SameTag(p, parameter.Key, parameter.Value)));
                if (removed == 0)
                {
                    throw ServerErrors.NotFound("The tags on content " + record.Id);
                }

                record.DateModified = DateTime.UtcNow;
            }, ct);
        }

        /// <summary>
        /// Renames a tag in every item of the channel that has it (needs AddTag).
        /// </summary>
        public Task UpdateParametersAsync(IChannel channel, UpdateParameterDTO update, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var channelId = Access.ChannelFor(d, user, Access.IdOf(channel), "AddTag").Id;
                if (update?.OriginalParameter == null || update.Parameter == null)
                {
                    throw ServerErrors.BadRequest("The tag and its new key and value are needed.");
                }

                var changed = 0;
                foreach (var record in d.Content.Where(c => c.ChannelIds.Contains(channelId)))
                {
                    foreach (var tag in record.Parameters.Where(p => (p.ChannelId == null || p.ChannelId == channelId) &&
                        Map.SameTag(p, update.OriginalParameter.Key, update.OriginalParameter.Value)))
                    {
                        tag.Key = update.Parameter.Key;
                        tag.Value = update.Parameter.Value;
                        changed++;
                    }
                }

                if (changed == 0)
                {
                    throw ServerErrors.NotFound("Tag " + update.OriginalParameter.Key + "=" + update.OriginalParameter.Value + " in channel " + channelId);
                }
            }, ct);
        }

        /// <summary>
        /// Sets a flag (needs Flag in the channel): its tag in the channel, the flag, and the system
        /// and user comments recording it.
        /// </summary>
        public Task AddFlagAsync(IChannel channel, IContent content, FlagDTO flag, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var record = Access.Content(d, user, Access.IdOf(content));
                var channelId = ChannelOf(d, user, record, Access.IdOf(channel), "Flag");
                var parameter = flag?.Parameter;
                if (parameter?.Key == null)
                {
                    throw ServerErrors.BadRequest("No flag given.");
                }

                if (!record.Parameters.Any(p => p.ChannelId == channelId && Map.SameTag(p, parameter.Key, parameter.Value)))
                {
                    record.Parameters.Add(Map.ToRecord(parameter, channelId));
                }

                record.Flags.RemoveAll(f => f.ChannelId == channelId && f.Key == parameter.Key && f.Value == parameter.Value);
                record.Flags.Add(new FlagRecord { Key = parameter.Key, Value = parameter.Value, ChannelId = channelId, AvailUserId = user.Id, DateCreated = DateTime.UtcNow });
                AddComments(record, user, channelId, flag);
            }, ct);
        }

        /// <summary>
        /// Removes a flag (needs Flag in the channel) and its tag, and records the system comment
        /// of the removal.
        /// </summary>
        public Task RemoveFlagAsync(IChannel channel, IContent content, FlagDTO flag, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var record = Access.Content(d, user, Access.IdOf(content));
                var channelId = ChannelOf(d, user, record, Access.IdOf(channel), "Flag");
                var parameter = flag?.Parameter;
                if (parameter?.Key == null)
                {
                    throw ServerErrors.BadRequest("No flag given.");
                }

                if (record.Flags.RemoveAll(f => f.ChannelId == channelId && f.Key == parameter.Key && f.Value == parameter.Value) == 0)
                {
                    throw ServerErrors.NotFound("Flag " + parameter.Key + "=" + parameter.Value + " on content " + record.Id);
                }

                record.Parameters.RemoveAll(p => p.ChannelId == channelId && Map.SameTag(p, parameter.Key, parameter.Value));
                AddComments(record, user, channelId, flag);
            }, ct);
        }

        /// <summary>
        /// Takes a location that no longer holds the file from the items with that hash.
        /// </summary>
        public Task RemoveInvalidPathFromContentAsync(string avaid, string badPath, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var records = d.Content.Where(c => c.Avaid != null && c.Avaid == avaid && Access.CanSee(d, user, c)).ToList();
                if (!records.Any())
                {
                    throw ServerErrors.NotFound("Content " + avaid);
                }

                var removed = records.Sum(r => r.Locations.RemoveAll(l => Map.SamePath(l, badPath)));
                if (removed == 0)
                {
                    throw ServerErrors.NotFound("Location " + badPath + " of content " + avaid);
                }
            }, ct);
        }

        /// <summary>
        /// Sets the hash (Avaid) of the items found at the location.
        /// </summary>
        public Task UpdateContentHashAsync(UpdateHashDTO update, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                if (string.IsNullOrEmpty(update?.Location) || string.IsNullOrEmpty(update.Hash))
                {
                    throw ServerErrors.BadRequest("A location and a hash are needed.");
                }

                var records = d.Content.Where(c => Access.CanSee(d, user, c) &&
                    (c.Locations.Any(l => Map.SamePath(l, update.Location)) || Map.SamePath(c.IndexPath, update.Location))).ToList();
                if (!records.Any())
                {
                    throw ServerErrors.NotFound("Content at " + update.Location);
                }

                foreach (var record in records)
                {
                    record.Avaid = update.Hash;
                    record.DateModified = DateTime.UtcNow;
                }
            }, ct);
        }

        /// <summary>
        /// Changes an item's title and locations (those the request gives); answers the item's status.
        /// </summary>
        public Task<List<ElementStatus>> UpdateAsync(ContentUpdateRequest request, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                if (request == null)
                {
                    throw ServerErrors.BadRequest("No update given.");
                }

                var status = new ElementStatus { Id = request.Id };
                var record = d.Content.FirstOrDefault(c => c.Id == request.Id);
                if (record == null)
                {
                    status.Message = "Content " + request.Id + " was not found.";
                }
                else if (!Access.CanSee(d, user, record))
                {
                    status.Message = "The user may not change content " + request.Id + ".";
                }
                else
                {
                    record.Title = request.Title ?? record.Title;
                    if (request.Locations != null)
                    {
                        record.Locations = request.Locations.Where(l => !string.IsNullOrEmpty(l)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    }

                    record.DateModified = DateTime.UtcNow;
                    status.Success = true;
                    status.Message = "Updated";
                }

                return new List<ElementStatus> { status };
            }, ct);
        }

        /// <summary>
        /// Puts a published item (with its uploaded files' URLs) in the cloud channel, replacing an
        /// earlier publish of the same item; the item becomes content of the channel.
        /// </summary>
        public Task AddContentToPublishedChannelAsync(Guid channelId, CloudContent cloudContent, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var channel = Access.VisibleChannel(d, user, channelId);
                var item = cloudContent?.Content;
                if (item == null)
                {
                    throw ServerErrors.BadRequest("No content given.");
                }

                channel.PublishedContent.RemoveAll(p => p.Content != null && p.Content.Id == item.Id);
                channel.PublishedContent.Add(Map.Copy(cloudContent));

                var record = d.Content.FirstOrDefault(c => c.Id == item.Id);
                if (record == null)
                {
                    record = new ContentRecord
                    {
                        Id = item.Id,
                        Avaid = item.Avaid,
                        Title = item.Title,
                        DisplayTitle = item.DisplayTitle,
                        IndexPath = item.IndexPath,
                        DateCreated = DateTime.UtcNow,
                        DateModified = DateTime.UtcNow,
                        Locations = (item.Locations ?? new List<ILocation>()).Where(l => l?.Value != null).Select(l => l.Value).ToList()
                    };
                    d.Content.Add(record);
                }

                if (!record.ChannelIds.Contains(channelId))
                {
                    record.ChannelIds.Add(channelId);
                }
            }, ct);
        }

        /// <summary>
        /// The id the account's cloud storage keeps files of this path root under; made on first use.
        /// </summary>
        public Task<string> GetFileRootFolderIdAsync(string pathRoot, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                if (string.IsNullOrEmpty(pathRoot))
                {
                    throw ServerErrors.BadRequest("No path root given.");
                }

                var folder = d.FileRootFolders.FirstOrDefault(f => f.AccountId == user.AccountId && Map.SamePath(f.PathRoot, pathRoot));
                if (folder == null)
                {
                    folder = new FileRootFolderRecord { AccountId = user.AccountId, PathRoot = pathRoot, Id = Guid.NewGuid().ToString() };
                    d.FileRootFolders.Add(folder);
                }

                return folder.Id;
            }, ct);
        }

        public Task DeleteVirtualizedThumbnailAsync(Guid contentId, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var record = Access.Content(d, user, contentId);
                if (record.Thumbnail == null)
                {
                    throw ServerErrors.NotFound("The preview of content " + contentId);
                }

                record.Thumbnail = null;
            }, ct);
        }

        public Task UpdateThumbnailsAsync(string contentId, Thumbnail thumbnail, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                Guid id;
                if (!Guid.TryParse(contentId, out id) || thumbnail == null)
                {
                    throw ServerErrors.BadRequest("A content id and previews are needed.");
                }

                Access.Content(d, user, id).Thumbnail = new Thumbnail { SmallPreview = thumbnail.SmallPreview, LargePreview = thumbnail.LargePreview };
            }, ct);
        }

        /// <summary>
        /// Adds an entry to the channel's change log.
        /// </summary>
        public Task LogChangesAsync(ChangeLogItemDTO changeLogItem, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                if (changeLogItem == null)
                {
                    throw ServerErrors.BadRequest("No change given.");
                }

                Access.VisibleChannel(d, user, changeLogItem.ChannelId);
                d.ChangeLogs.Add(Map.Copy(changeLogItem));
            }, ct);
        }

        public Task<GetRelatedContentResponse> GetRelatedContentAsync(Guid contentId, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) =>
            {
                var record = Access.Content(d, user, contentId);
                return new GetRelatedContentResponse
                {
                    ContentId = contentId,
                    RelatedContentIds = record.Related.Select(r => r.TargetContentId).Where(id => d.Content.Any(c => c.Id == id)).ToList()
                };
            }, ct);
        }

        public Task<GetRelatedContentResponse> GetRelatedContentItemAsync(Guid contentId, Guid targetContentId, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) =>
            {
                Relation(d, user, contentId, targetContentId);
                return new GetRelatedContentResponse { ContentId = contentId, RelatedContentIds = new List<Guid> { targetContentId } };
            }, ct);
        }

        /// <summary>
        /// Relates the item to another the caller sees (once).
        /// </summary>
        public Task<CreateRelatedContentResponse> CreateRelatedContentAsync(Guid contentId, CreateRelatedContentRequest request, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var record = Access.Content(d, user, contentId);
                if (request == null || request.TargetContentId == contentId)
                {
                    throw ServerErrors.BadRequest("An item other than the content itself is needed.");
                }

                Access.Content(d, user, request.TargetContentId);
                if (!record.Related.Any(r => r.TargetContentId == request.TargetContentId))
                {
                    record.Related.Add(new RelationRecord { TargetContentId = request.TargetContentId });
                }

                return new CreateRelatedContentResponse { ContentId = contentId, TargetContentId = request.TargetContentId };
            }, ct);
        }

        /// <summary>
        /// Sets the category of each named relation of the item.
        /// </summary>
        public Task<CreateOrUpdateContentCategoryResponse> AssignRelatedContentCategoriesAsync(Guid contentId,
            IEnumerable<CreateOrUpdateContentCategoryRequest> requests, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var assigned = new List<ContentCategory>();
                foreach (var request in requests ?? Enumerable.Empty<CreateOrUpdateContentCategoryRequest>())
                {
                    var relation = Relation(d, user, contentId, request.TargetContentId);
                    if (!d.Categories.Any(c => c.Id == request.CategoryId))
                    {
                        throw ServerErrors.NotFound("Category " + request.CategoryId);
                    }

                    relation.CategoryId = request.CategoryId;
                    assigned.Add(new ContentCategory { ContentId = contentId, TargetContentId = request.TargetContentId, CategoryId = request.CategoryId });
                }

                return new CreateOrUpdateContentCategoryResponse(assigned);
            }, ct);
        }

        public Task DeleteRelatedContentAsync(Guid contentId, Guid targetContentId, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var relation = Relation(d, user, contentId, targetContentId);
                d.Content.First(c => c.Id == contentId).Related.Remove(relation);
            }, ct);
        }

        /// <summary>
        /// The categories of the item's relations.
        /// </summary>
        public Task<GetContentCategoryResponse> GetRelatedContentCategoriesAsync(Guid contentId, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) => new GetContentCategoryResponse
            {
                ContentCategories = Access.Content(d, user, contentId).Related
                    .Where(r => r.CategoryId.HasValue)
                    .Select(r => new ContentCategory { ContentId = contentId, TargetContentId = r.TargetContentId, CategoryId = r.CategoryId.Value })
                    .ToList()
            }, ct);
        }

        private static RelationRecord Relation(ServerData data, UserRecord user, Guid contentId, Guid targetContentId)
        {
            var relation = Access.Content(data, user, contentId).Related.FirstOrDefault(r => r.TargetContentId == targetContentId);
            if (relation == null)
            {
                throw ServerErrors.NotFound("Related content " + targetContentId + " of " + contentId);
            }

            return relation;
        }

        /// <summary>
        /// The channel id, when the item is in the channel and the caller sees it (and may take
        /// <paramref name="action"/> when one is named).
        /// </summary>
        private static Guid ChannelOf(ServerData data, UserRecord user, ContentRecord record, Guid channelId, string action)
        {
            var channel = action == null ? Access.VisibleChannel(data, user, channelId) : Access.ChannelFor(data, user, channelId, action);
            if (!record.ChannelIds.Contains(channel.Id))
            {
                throw ServerErrors.NotFound("Content " + record.Id + " in channel " + channelId);
            }

            return channel.Id;
        }

        private static void AddComments(ContentRecord record, UserRecord user, Guid channelId, FlagDTO flag)
        {
            foreach (var comment in new[] { flag.SystemComment, flag.UserComment }.Where(c => c != null))
            {
                record.Comments.Add(Map.ToRecord(comment, user, channelId));
            }
        }
    }
}

/*
 * Drives the content, parameter and channel services resolved from TestHost. Each test seeds
 * records through TestHost and ServerStore.Change, then checks the results two ways: through the
 * services' return values and by reading the stored records back with ServerStore.Read. Many tests
 * depend on the channel cache. A channel counts as cached only after Channels.GetChannelAsync has
 * loaded it, and claims such as "Content.{id}.Copy" are derived only from cached channels. Tests
 * that sign in another user or remove the session token restore the session in a finally block, so
 * later tests keep working against the shared sign-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Exceptions;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Models;
using AVAIL.Infrastructure.Models.Requests;
using Avail.WebAPI.SDK.Models;
using Avail.WebAPI.SDK.Server;
using Common.Logging;
using Common.Logging.Simple;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Core.Models.Download;
using Hydrogen.Net.DataAccess.Interfaces;
using Hydrogen.Net.Services;
using Xunit;

namespace Hydrogen.Net.Tests
{
    /// <summary>
    /// Reading content, comments, tags, flags, related content and categories, content
    /// upkeep and the content cache, through the services as AddAvail joins them, against the server
    /// stand-in.
    /// </summary>
    public class ContentTests
    {
        /// <summary>
        /// Resolved through TestHost on every access rather than held in a field.
        /// </summary>
        private static IContentService Contents => TestHost.Get<IContentService>();

        private static IParameterService Parameters => TestHost.Get<IParameterService>();

        private static IChannelService Channels => TestHost.Get<IChannelService>();

        /// <summary>
        /// Projects one stored content record inside ServerStore.Read. First throws if no record
        /// has that id, so callers pass an id returned by TestHost.AddContent.
        /// </summary>
        private static T Stored<T>(Guid contentId, Func<ContentRecord, T> read)
        {
            return ServerStore.Read(d => read(d.Content.First(c => c.Id == contentId)));
        }

        /// <summary>
        /// Builds the claim value expected when a cached channel grants "Copy". For an id X it
        /// gives "Content.X.Copy".
        /// </summary>
        private static string CopyClaim(Guid contentId)
        {
            return "Content." + contentId + ".Copy";
        }

        [Fact]
        public async Task ReadGivesItemWithCachedChannelsDerivedClaimsAndThumbnailChain()
        {
            // Both channels grant Read and Copy. Only this one is loaded through GetChannelAsync
            // below, which is what makes it the cached channel.
            var cachedChannel = TestHost.AddChannel("Read cached", "Read", "Copy");
            var uncachedChannel = TestHost.AddChannel("Read uncached", "Read", "Copy");
            var item = TestHost.AddContent("Plan A", "/data/plan-a.dwg", cachedChannel, uncachedChannel);
            var related = TestHost.AddContent("Plan B", "/data/plan-b.dwg", cachedChannel);
            // Links Plan A to Plan B on the server so the second GetAsync call can read Plan B
            // through Plan A.
            ServerStore.Change(d => d.Content.First(c => c.Id == item).Related.Add(new RelationRecord { TargetContentId = related }));
            // Loading the channel puts it in the cache. The Assert.Same checks below expect each
            // item to carry this exact instance.
            var channel = await Channels.GetChannelAsync(cachedChannel);

            var content = (Content)await Contents.GetAsync(item);
            // Reads Plan B with Plan A given as the item it is reached through. It must still get
            // the cached channel and a claim derived from its own id.
            var viaRelation = (Content)await Contents.GetAsync(related, item);

            Assert.Equal("Plan A", content.Title);
            Assert.Same(channel, Assert.Single(content.Channels));
            // Only the cached channel contributes, so a single Copy claim is derived even though
            // both channels grant Copy.
            Assert.Equal(new[] { CopyClaim(item) }, content.Claims.Select(c => c.Value));
            Assert.NotNull(content.ThumbnailProvider);
            Assert.Equal("Plan B", viaRelation.Title);
            Assert.Same(channel, Assert.Single(viaRelation.Channels));
            Assert.Equal(new[] { CopyClaim(related) }, viaRelation.Claims.Select(c => c.Value));
            Assert.NotNull(viaRelation.ThumbnailProvider);
        }

        [Fact]
        public async Task ClaimsComeOnlyFromCachedChannels()
        {
            // The cached channel grants only Read, while the uncached one grants Copy. The Copy
            // permission therefore exists only on a channel that never enters the cache.
            var cachedChannel = TestHost.AddChannel("Claims cached", "Read");
            var uncachedChannel = TestHost.AddChannel("Claims uncached", "Read", "Copy");
            var item = TestHost.AddContent("Section", "/data/section.dwg", cachedChannel, uncachedChannel);
            await Channels.GetChannelAsync(cachedChannel);

            var content = await Contents.GetAsync(item);

            // The uncached channel is left out of Channels, and its Copy permission yields no
            // claim.
            Assert.Equal(cachedChannel, Assert.Single(content.Channels).Id);
            Assert.Empty(content.Claims);
        }

        [Fact]
        public async Task ItemWithoutClaimsLoadsItsFirstChannelAgainAndDerivesThem()
        {
            var channelId = TestHost.AddChannel("Claims later", "Read");
            var item = TestHost.AddContent("Elevation", "/data/elevation.dwg", channelId);
            await Channels.GetChannelAsync(channelId);
            // At this point the cached channel grants only Read, so the first read has no claims.
            var first = await Contents.GetAsync(item);
            // Grants Copy on the server only; the cached channel object is not touched.
            ServerStore.Change(d => d.Channels.First(c => c.Id == channelId).Permissions[TestHost.UserId.ToString()].Add("Copy"));

            // The claim appears here, which shows that an item without claims loads its first
            // channel from the server again instead of reusing the cached copy.
            var second = await Contents.GetAsync(item);

            Assert.Empty(first.Claims);
            Assert.Equal(new[] { CopyClaim(item) }, second.Claims.Select(c => c.Value));
        }

        [Fact]
        public async Task ChannelsCachedForAnotherUserAreNotUsedAfterADifferentUserSignsIn()
        {
            // A fresh address per run keeps this user from colliding with one added by an earlier
            // run.
            var bob = "bob-" + Guid.NewGuid().ToString("N") + "@example.test";
            var channelId = TestHost.AddChannel("Shared", "Read", "Copy");
            ServerStore.Change(d =>
            {
                var bobId = Guid.NewGuid();
                d.Users.Add(new UserRecord { Id = bobId, Email = bob, Password = TestHost.PASSWORD, AccountId = TestHost.AccountId });
                // The second user gets only Read on the shared channel, so no Copy claim should be
                // derived for that user.
                d.Channels.First(c => c.Id == channelId).Permissions[bobId.ToString()] = new List<string> { "Read" };
            });
            var item = TestHost.AddContent("Shared plan", "/data/shared.dwg", channelId);
            await Channels.GetChannelAsync(channelId);
            // As the test user, Copy on the cached channel yields the claim before the switch.
            Assert.Equal(new[] { CopyClaim(item) }, (await Contents.GetAsync(item)).Claims.Select(c => c.Value));
            try
            {
                // After this sign-in, channels cached under the previous user must not be reused.
                // If they were, the Copy claim would still appear.
                await TestHost.Get<ILoginService>().LoginAsync(bob, TestHost.Secure(TestHost.PASSWORD), false);

                Assert.Empty((await Contents.GetAsync(item)).Claims);
            }
            finally
            {
                // Restores the test user's session for the tests that follow.
                TestHost.SignIn();
            }
        }

        [Fact]
        public async Task UnknownItemIsLoggedAndGivesNullOrEmptyFallback()
        {
            var unknown = Guid.NewGuid();
            // Assumes the test setup installed the capturing adapter; the cast throws otherwise.
            var log = (CapturingLoggerFactoryAdapter)LogManager.Adapter;
            var channelId = TestHost.AddChannel("Unknown", "Read");
            var item = TestHost.AddContent("Known", "/data/known.dwg", channelId);
            // An item with an id the server has no record of, for calls that take an item rather
            // than an id.
            var content = new Content { Id = unknown };

            // A missing item gives null and an error log entry rather than an exception. The same
            // holds when it is reached through a relation.
            Assert.Null(await Contents.GetAsync(unknown));
            Assert.Contains(log.LoggerEvents.ToList(), e => e.Level == LogLevel.Error && e.RenderedMessage.Contains("Content " + unknown + " was not found"));
            Assert.Null(await Contents.GetAsync(unknown, item));
            // The remaining calls fall back to null, empty collections, or an empty string when a
            // relative path matches no root folder.
            Assert.Null(await Contents.GetContentFromConnectorAsync(Guid.NewGuid(), "nothing"));
            Assert.Empty(await Contents.GetCommentsAsync(content));
            Assert.Empty((await Contents.GetRelatedContentAsync(unknown)).RelatedContentIds);
            Assert.Empty((await Contents.AssignRelatedContentCategoriesAsync(content, new[] { new CreateOrUpdateContentCategoryRequest { TargetContentId = item } })).ContentCategories);
            Assert.Equal(string.Empty, await Contents.GetFileRootFolderIdAsync("relative.txt"));
        }

        [Fact]
        public async Task UnauthorizedAnswerReachesTheCallerOfGetAsync()
        {
            var item = TestHost.AddContent("Locked out", "/data/locked.dwg", TestHost.AddChannel("Unauthorized", "Read"));
            // Removing the token record of the current session makes the server refuse the next
            // calls.
            var token = ApplicationContext.LocalCredentials.AccessToken;
            // Change returns the removed record so the finally block can put it back.
            var session = ServerStore.Change(d =>
            {
                var record = d.Tokens.First(t => t.AccessToken == token);
                d.Tokens.Remove(record);
                return record;
            });
            try
            {
                // Unlike the not-found case, an unauthorized answer is not turned into null. Both
                // GetAsync overloads let it propagate.
                await Assert.ThrowsAsync<UnauthorizedException>(() => Contents.GetAsync(item));
                await Assert.ThrowsAsync<UnauthorizedException>(() => Contents.GetAsync(item, Guid.NewGuid()));
            }
            finally
            {
                ServerStore.Change(d => d.Tokens.Add(session));
            }
        }

        [Fact]
        public async Task ConnectorItemIsRead()
        {
            var connectorId = Guid.NewGuid();
            var item = TestHost.AddContent("From connector", "https://connector.example.test/42", TestHost.AddChannel("Connector", "Read"));
            ServerStore.Change(d =>
            {
                var record = d.Content.First(c => c.Id == item);
                record.ConnectorId = connectorId;
                // The connector lookup matches on this pair of connector id and connector content
                // id.
                record.ConnectorContentId = "42";
            });

            var content = (Content)await Contents.GetContentFromConnectorAsync(connectorId, "42");

            Assert.Equal(item, content.Id);
            Assert.Equal("From connector", content.Title);
        }

        [Fact]
        public async Task CommentsAreAddedListedAndRemoved()
        {
            var channelId = TestHost.AddChannel("Comments", "Read");
            var item = TestHost.AddContent("Commented", "/data/commented.dwg", channelId);
            // The channel and the item are loaded first because AddCommentAsync takes both.
            var channel = await Channels.GetChannelAsync(channelId);
            var content = await Contents.GetAsync(item);

            await Contents.AddCommentAsync(channel, content, new Comment { Text = "Check the north wall" });
            var listed = await Contents.GetCommentsAsync(content);
            // Captured before the comment is removed, so the later asserts see what was stored.
            var stored = Stored(item, r => r.Comments.Single());
            // Removes the comment through the object the list returned.
            await Contents.RemoveCommentAsync(content, listed.Single());

            Assert.Equal("Check the north wall", ((Comment)Assert.Single(listed)).Text);
            Assert.Equal("Check the north wall", stored.Text);
            // The stored comment records the channel it was added in and the signed-in user who
            // added it.
            Assert.Equal(channelId, stored.ChannelId);
            Assert.Equal(TestHost.UserId, stored.AvailUserId);
            Assert.Empty(Stored(item, r => r.Comments));
            Assert.Empty(await Contents.GetCommentsAsync(content));
        }

        [Fact]
        public async Task TagsRoundTripAndLocationsComeBackExpanded()
        {
            // AddTag lets this channel take tags.
            var channelId = TestHost.AddChannel("Tags", "Read", "AddTag");
            // Marking Phase as restricted decides which tags GetParametersWithKeyRestrictionAsync
            // returns.
            ServerStore.Change(d => d.Channels.First(c => c.Id == channelId).RestrictedKeys.Add("Phase"));
            var first = TestHost.AddContent("Tagged one", "/data/tagged-1.dwg", channelId);
            var second = TestHost.AddContent("Tagged two", "/data/tagged-2.dwg", channelId);
            var channel = await Channels.GetChannelAsync(channelId);
            var items = new List<IContent> { await Contents.GetAsync(first), await Contents.GetAsync(second) };
            // The Location value refers to this variable. It is stored unexpanded but expanded
            // when read back per item.
            Environment.SetEnvironmentVariable("CONTENT_TESTS_PROJECTS", "/srv/projects");
            // Gives null once the item has no Phase tag.
            Func<Guid, string> phaseOf = id => Stored(id, r => r.Parameters.FirstOrDefault(p => p.Key == "Phase")?.Value);

            // The channel has no tags before any are added.
            Assert.Empty(await Parameters.GetParametersAsync(channel));
            await Contents.AddParametersAsync(channel, items, new List<IParameter>
            {
                new Parameter { Key = "Phase", Value = "Design" },
                new Parameter { Key = "Location", Value = "%CONTENT_TESTS_PROJECTS%/tower" }
            });
            var channelTags = await Parameters.GetParametersAsync(channel);
            var restricted = await Parameters.GetParametersWithKeyRestrictionAsync(channel);
            var itemTags = await Parameters.GetParametersAsync(channel, first);

            Assert.Equal("Design", phaseOf(first));
            Assert.Equal("Design", phaseOf(second));
            Assert.Equal("%CONTENT_TESTS_PROJECTS%/tower", Stored(first, r => r.Parameters.Single(p => p.Key == "Location").Value));
            // The channel-wide list holds both keys. The restricted list holds only Phase with its
            // value.
            Assert.Equal(new[] { "Location", "Phase" }, channelTags.Cast<ChannelParameter>().Select(p => p.Key).OrderBy(k => k));
            Assert.Equal("Phase=Design", string.Join(";", restricted.Cast<ChannelParameter>().Select(p => p.Key + "=" + p.Value)));
            Assert.Equal("/srv/projects/tower", itemTags.Single(p => p.Key == "Location").Value);

            // The new value comes first and the old value second. Saving renames Design to Build
            // on every item in the channel.
            await Parameters.SaveAsync(channel, new Parameter { Key = "Phase", Value = "Build" }, new Parameter { Key = "Phase", Value = "Design" });
            Assert.Equal("Build", phaseOf(first));
            Assert.Equal("Build", phaseOf(second));

            // Removal through the content service affects only the given item; the second item
            // keeps its tag.
            await Contents.RemoveParametersAsync(channel, items[0], new List<IParameter> { new Parameter { Key = "Phase", Value = "Build" } });
            Assert.Null(phaseOf(first));
            Assert.Equal("Build", phaseOf(second));

            // Deleting through the parameter service clears the key from the items still holding
            // it.
            await Parameters.DeleteAsync(channel, new Parameter { Key = "Phase", Value = "Build" });
            Assert.Null(phaseOf(second));
        }

        [Fact]
        public async Task FlagStoresItsTagAndSystemCommentAndRemovalRemovesIt()
        {
            var channelId = TestHost.AddChannel("Flags", "Read", "Flag");
            var item = TestHost.AddContent("Flagged", "/data/flagged.dwg", channelId);
            var channel = await Channels.GetChannelAsync(channelId);
            var content = await Contents.GetAsync(item);
            // The flag's key and value are also stored as a tag and quoted in the system comment.
            var flag = new FlagConfiguration { Key = "Status", Value = "Needs review" };

            // Adding a flag writes three records: the flag, a tag with the same key and value in
            // the channel, and a system comment. The user's comment follows the system comment.
            await Contents.AddFlagAsync(channel, content, flag, new Comment { Text = "Dimensions are off" });
            var flags = Stored(item, r => r.Flags.Select(f => f.ChannelId + " " + f.Key + "=" + f.Value).ToList());
            var tags = Stored(item, r => r.Parameters.Select(p => p.ChannelId + " " + p.Key + "=" + p.Value).ToList());
            var comments = Stored(item, r => r.Comments.Select(c => c.IsSystem + " " + c.Text).ToList());
            // Removal deletes the flag and its tag and appends a second system comment. All three
            // reads above are taken before this call.
            await Contents.RemoveFlagAsync(channel, content, flag);

            Assert.Equal(new[] { channelId + " Status=Needs review" }, flags);
            Assert.Equal(new[] { channelId + " Status=Needs review" }, tags);
            Assert.Equal(new[] { "True flagged as \"Needs review\" ", "False Dimensions are off" }, comments);
            Assert.Empty(Stored(item, r => r.Flags));
            Assert.Empty(Stored(item, r => r.Parameters));
            Assert.Equal("True removed flag \"Needs review\"", Stored(item, r => r.Comments.Last().IsSystem + " " + r.Comments.Last().Text));
        }

        [Fact]
        public async Task RelatedContentAndCategoriesAreCreatedReadAssignedUpdatedAndDeleted()
        {
            var channelId = TestHost.AddChannel("Related", "Read");
            var source = await Contents.GetAsync(TestHost.AddContent("Model", "/data/model.rvt", channelId));
            var target = TestHost.AddContent("Sheet", "/data/sheet.pdf", channelId);
            // A unique name lets the check below find this category among any others on the
            // server.
            var name = "Sheets " + Guid.NewGuid().ToString("N");

            var created = await Contents.CreateRelatedContentAsync(source, new CreateRelatedContentRequest { TargetContentId = target });
            var related = await Contents.GetRelatedContentAsync(source.Id);
            var relatedItem = await Contents.GetRelatedContentItemAsync(source.Id, target);
            // Categories exist on their own and are then attached to a relation through
            // AssignRelatedContentCategoriesAsync.
            var category = (await Contents.CreateRelatedContentCategoryAsync(new[] { new Category { Name = name } })).Categories.Single();
            var all = await Contents.GetRelatedContentCategoriesAsync();
            var assigned = await Contents.AssignRelatedContentCategoriesAsync(source, new[] { new CreateOrUpdateContentCategoryRequest { TargetContentId = target, CategoryId = category.Id } });
            var ofItem = await Contents.GetRelatedContentCategoriesAsync(source);

            Assert.Equal(target, created.TargetContentId);
            Assert.Equal(new[] { target }, related.RelatedContentIds);
            Assert.Equal(new[] { target }, relatedItem.RelatedContentIds);
            Assert.Contains(all.Categories, c => c.Id == category.Id && c.Name == name);
            Assert.Equal(category.Id, Assert.Single(assigned.ContentCategories).CategoryId);
            Assert.Equal(target, Assert.Single(ofItem.ContentCategories).TargetContentId);
            // Assigning a category stores its id on the relation record of the source item.
            Assert.Equal(category.Id, Stored(source.Id, r => r.Related.Single().CategoryId));

            var updated = await Contents.UpdateRelatedContentCategoriesAsync(new[] { new UpdateCategoryRequest { Id = category.Id, Name = name + " renamed" } });
            Assert.Equal(name + " renamed", Assert.Single(updated.Categories).Name);
            Assert.Equal(name + " renamed", ServerStore.Read(d => d.Categories.Single(c => c.Id == category.Id).Name));

            // Deleting a category clears CategoryId on relations that used it but keeps the
            // relation itself.
            await Contents.DeleteRelatedContentCategoryAsync(category);
            Assert.False(ServerStore.Read(d => d.Categories.Any(c => c.Id == category.Id)));
            Assert.Null(Stored(source.Id, r => r.Related.Single().CategoryId));

            // The relation is removed only by this call.
            await Contents.DeleteRelatedContentAsync(source, target);
            Assert.Empty(Stored(source.Id, r => r.Related));
        }

        [Fact]
        public async Task UpkeepChangesAreStoredOnTheServer()
        {
            var channelId = TestHost.AddChannel("Upkeep", "Read", "Copy");
            var publishedId = TestHost.AddChannel("Published", "Read", "IndexContent");
            // A real file on disk, so the calls below that take its path have a location to work
            // with.
            var path = TestHost.PathOf("upkeep", "plan.txt");
            File.WriteAllText(path, "plan");
            var item = TestHost.AddContent("Upkeep plan", path, channelId);
            ServerStore.Change(d =>
            {
                var record = d.Content.First(c => c.Id == item);
                // A second location that no longer exists, for RemoveInvalidContentLocationAsync
                // to drop.
                record.Locations.Add("/gone/plan.txt");
                // A stored thumbnail for DeleteVirtualizedThumbnailAsync to clear.
                record.Thumbnail = new Thumbnail { SmallPreview = "https://previews.example.test/s.png" };
            });
            await Channels.GetChannelAsync(channelId);

            // Stores the hash as Avaid on the item located at this path. The removal on the next
            // line finds the item by that hash.
            await Contents.UpdateContentHashAsync(path, "hash-of-plan");
            await Contents.RemoveInvalidContentLocationAsync("hash-of-plan", "/gone/plan.txt");
            await Contents.UpdateContentAsync(new ContentUpdateRequest { Id = item, Title = "Upkeep plan v2" });
            // For this absolute path the server resolves the account's root folder record with
            // PathRoot "/".
            var rootId = await Contents.GetFileRootFolderIdAsync(path);
            var content = await Contents.GetAsync(item);
            await Contents.DeleteVirtualizedThumbnailAsync(content);
            // Stores a published record with the file list on the published channel and adds that
            // channel to the item's ChannelIds.
            await Contents.AddContentToPublishedChannelAsync(publishedId, content, new List<string> { "https://files.example.test/plan.txt" });

            Assert.Equal("hash-of-plan", Stored(item, r => r.Avaid));
            Assert.Equal(new[] { path }, Stored(item, r => r.Locations));
            Assert.Equal("Upkeep plan v2", Stored(item, r => r.Title));
            Assert.Equal(rootId, ServerStore.Read(d => d.FileRootFolders.Single(f => f.PathRoot == "/" && f.AccountId == TestHost.AccountId).Id));
            Assert.Null(Stored(item, r => r.Thumbnail));
            var published = ServerStore.Read(d => d.Channels.First(c => c.Id == publishedId).PublishedContent.Single());
            Assert.Equal(item, published.Content.Id);
            Assert.Equal(new[] { "https://files.example.test/plan.txt" }, published.AssociatedFiles);
            Assert.Contains(publishedId, Stored(item, r => r.ChannelIds));
        }

        [Fact]
        public async Task ReadUsesTheCachedLocalCopyOnlyWhileItExists()
        {
            var channelId = TestHost.AddChannel("Cache", "Read");
            var cached = TestHost.AddContent("Cached", "/server/cached.dwg", channelId);
            var vanished = TestHost.AddContent("Vanished", "/server/vanished.dwg", channelId);
            var copy = TestHost.PathOf("cache", "cached.dwg");
            File.WriteAllText(copy, "cached copy");
            var cache = TestHost.Get<IContentCacheClient>();
            var hashOf = new Func<Guid, string>(id => Stored(id, r => r.Avaid));
            // Server index paths become "/server/" plus the title. This is the value expected when
            // no local copy is used.
            ServerStore.Change(d => d.Content.Where(c => c.Id == cached || c.Id == vanished).ToList().ForEach(c => c.IndexPath = "/server/" + c.Title));
            // One entry per item, keyed by the item's stored hash. The first path is written to
            // disk; the second never exists.
            cache.ContentCacheRepository.Insert(
                new ContentCacheItem { Id = Guid.NewGuid(), Path = copy, SHA256Hash = hashOf(cached) },
                new ContentCacheItem { Id = Guid.NewGuid(), Path = TestHost.PathOf("cache", "gone.dwg"), SHA256Hash = hashOf(vanished) });
            // Save persists the inserted entries so the reads below can find them.
            cache.Save();

            // A cache entry whose file exists replaces the server index path.
            Assert.Equal(copy, ((Content)await Contents.GetAsync(cached)).IndexPath);
            // A cache entry whose file is missing is ignored, and the server path stays.
            Assert.Equal("/server/Vanished", ((Content)await Contents.GetAsync(vanished)).IndexPath);
            // GetContentFromCache looks the item up by Avaid alone.
            Assert.Equal(copy, ((Content)TestHost.Get<IDownloadService>().GetContentFromCache(new Content { Avaid = hashOf(cached) })).IndexPath);
        }
    }
}

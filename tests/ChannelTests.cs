/*
 * Checks the channel service against channels written into the server's data: which channels come
 * back for the signed-in user, with which claims, and which go into MemoryCache.Channels.
 * AddSharedChannel makes a channel owned by another user and optionally grants the test user
 * rights by e-mail. AuthorizationTests also uses it to build read-only, locked and vendor
 * channels. The other tests cover reading single channels, listing writable ones, adding a content
 * batch and creating a channel through the factory.
 */
using System;
using System.Linq;
using System.Threading;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.Cache;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Services.Factories;
using Xunit;

namespace Hydrogen.Net.Tests
{
    /// <summary>
    /// Channels come from the server with the signed-in user's claims and are cached.
    /// </summary>
    public class ChannelTests
    {
        /// <summary>
        /// The owner's full rights; they also serve as the rights of channels created for the test
        /// user in these tests.
        /// </summary>
        private static readonly string[] OWNER_ACTIONS = { "Read", "Edit", "IndexContent", "Flag", "Download", "Copy" };

        /// <summary>
        /// A channel of another user, shared by e-mail with the signed-in user (null: not shared).
        /// </summary>
        internal static Guid AddSharedChannel(string name, string[] testUserActions, params string[] flags)
        {
            var id = Guid.NewGuid();
            // One new id, used as a string for the owner's permission key and parsed back to a
            // Guid for the creator.
            var other = Guid.NewGuid().ToString();
            ServerStore.Change(d =>
            {
                var channel = new ChannelRecord { Id = id, Name = name, CreatorUserId = Guid.Parse(other), DateCreated = DateTime.UtcNow, DateModified = DateTime.UtcNow };
                channel.Permissions[other] = OWNER_ACTIONS.ToList();
                if (testUserActions != null)
                {
                    // The test user's rights are keyed by e-mail, not by id. With null, the test
                    // user is not granted anything on the channel.
                    channel.Permissions[TestHost.EMAIL] = testUserActions.ToList();
                }
                // Flags such as IsLocked or VendorAuthorization change the outcome of some
                // authorization providers without changing the rights.
                channel.Flags.AddRange(flags);
                d.Channels.Add(channel);
            });
            return id;
        }

        private static IChannelService Channels => TestHost.Get<IChannelService>();

        [Fact]
        public void GetChannelGivesSeenChannelsWithTheirClaimsAndCachesThem()
        {
            var owned = TestHost.AddChannel("owned", OWNER_ACTIONS);
            var readOnly = AddSharedChannel("read only", new[] { "Read" });
            var unseen = AddSharedChannel("unseen", null);

            var ownedChannel = Channels.GetChannelAsync(owned).Result;
            var readOnlyChannel = Channels.GetChannelAsync(readOnly).Result;

            // Permission claims come back in OWNER_ACTIONS order, with values of the form
            // "Channel.<id>.<action>".
            Assert.Equal(OWNER_ACTIONS.Select(a => "Channel." + owned + "." + a), ownedChannel.Claims.Where(c => c.Type == "Permission").Select(c => c.Value));
            // All claims are compared here, not only Permission ones: the read-only channel
            // carries exactly its one Read claim.
            Assert.Equal(new[] { "Channel." + readOnly + ".Read" }, readOnlyChannel.Claims.Select(c => c.Value));
            // A channel the user has no rights on comes back as null and is not cached.
            Assert.Null(Channels.GetChannelAsync(unseen).Result);

            Assert.True(MemoryCache.Channels.Get(owned.ToString(), out IChannel cached));
            // The cache holds the very instance returned, keyed by the id's string form.
            Assert.Same(ownedChannel, cached);
            Assert.True(MemoryCache.Channels.Get(readOnly.ToString(), out cached));
            Assert.Same(readOnlyChannel, cached);
            Assert.False(MemoryCache.Channels.Get(unseen.ToString(), out cached));
        }

        [Fact]
        public void GetAllWriteGivesOnlyChannelsTheUserMayAddContentTo()
        {
            var owned = TestHost.AddChannel("writable", OWNER_ACTIONS);
            var readOnly = AddSharedChannel("read only", new[] { "Read" });
            var unseen = AddSharedChannel("unseen", null);

            var ids = Channels.GetAllWriteAsync().Result.Select(c => c.Id).ToList();

            Assert.Contains(owned, ids);
            Assert.DoesNotContain(readOnly, ids);
            Assert.DoesNotContain(unseen, ids);
            // The read-only channel is left out of the result, but listing still caches it with
            // its claims identity set.
            Assert.True(MemoryCache.Channels.Get(readOnly.ToString(), out IChannel cached) && cached.IsClaimsIdentitySet);
        }

        [Fact]
        public void AddContentStoresTheBatchOnlyWhereTheUserMayIndex()
        {
            var owned = TestHost.AddChannel("indexed", OWNER_ACTIONS);
            var readOnly = AddSharedChannel("read only", new[] { "Read" });
            var ownedChannel = Channels.GetChannelAsync(owned).Result;
            var readOnlyChannel = Channels.GetChannelAsync(readOnly).Result;
            var batch = new[] { "a", "b" }.Select(t => (IIndexContent)new IndexContent { Title = t, SHA256Hash = Guid.NewGuid().ToString("N") }).ToArray();

            Assert.True(Channels.AddContentAsync(ownedChannel, batch, CancellationToken.None).Result);
            // Without IndexContent the call returns false instead of throwing, and nothing is
            // stored.
            Assert.False(Channels.AddContentAsync(readOnlyChannel, batch, CancellationToken.None).Result);

            Assert.Equal(2, Channels.GetContentCount(ownedChannel).Result);
            Assert.Equal(0, Channels.GetContentCount(readOnlyChannel).Result);
            // The server stores both titles against the owned channel only.
            Assert.Equal(new[] { "a", "b" }, ServerStore.Read(d => d.Content.Where(c => c.ChannelIds.Contains(owned)).Select(c => c.Title).OrderBy(t => t).ToList()));
        }

        [Fact]
        public void CreateChannelGivesNewUnpublishedChannelWithTheUsersName()
        {
            // The result is thrown away; the service is only resolved so that it is built before
            // the factory is used.
            TestHost.Get<IChannelService>();
            var channel = (Channel)new ChannelFactory().CreateChannel("new", "about", TestHost.EMAIL);

            Assert.NotEqual(Guid.Empty, channel.Id);
            // The author's name is the test user's display name, found from the e-mail passed in.
            Assert.Equal("Test User", channel.AuthorName);
            Assert.Equal(PublishStatusEnum.NOT_PUBLISHED, channel.PublishStatus);
        }
    }
}

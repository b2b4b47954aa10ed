/*
 * Declares entity types marked with data-sync attributes and checks what WorkProcessor posts for
 * them to DataSyncStore.Current: the action, agent, user id and change entries of each call.
 * SyncedPanel mixes synced properties, an unsynced one, an object reference, a collection and a
 * property reference. NumberedPanel uses a custom id property, and PlainPanel has no SyncObject
 * attribute. Each test first makes sure the signed-in user has a PriravioUserId, and it filters
 * posts by object id because the store is shared across tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.Services;
using Hydrogen.Net.Synchronization;
using Priravio.Sync;
using Priravio.Sync.Configuration.Attributes;
using Priravio.Sync.DataStore.RefData;
using Xunit;

namespace Hydrogen.Net.Tests
{
    /// <summary>
    /// AgentID becomes the AgentId of every post for this type.
    /// </summary>
    [SyncObject(AgentID = "panel-agent")]
    public class SyncedPanel
    {
        /// <summary>
        /// Used as the object id in the tests; it never appears in the changes.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        [SyncProperty]
        public string Name { get; set; }

        [SyncProperty]
        public DateTime Made { get; set; }

        /// <summary>
        /// Has no sync attribute, so it never appears in the changes.
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        /// Posted as the referenced object's id string.
        /// </summary>
        [SyncObjectReference]
        public SyncedPanel Parent { get; set; }

        /// <summary>
        /// Left out of add posts but present on update and delete. It is posted as the item ids
        /// joined by commas, or as an empty string for an empty list.
        /// </summary>
        [SyncObjectCollection]
        public List<SyncedPanel> Children { get; set; } = new List<SyncedPanel>();

        /// <summary>
        /// Only the named property is serialized. Given X 7 and Y 9, the entry is {"X":7}.
        /// </summary>
        [SyncObjectPropertyReference("X")]
        public Origin Origin { get; set; }
    }

    public class Origin
    {
        public int X { get; set; }

        public int Y { get; set; }
    }

    /// <summary>
    /// The entity id passed to WorkProcessor is posted under Number (42 becomes "42"), and the post
    /// gets a generated object id instead.
    /// </summary>
    [SyncObject(AgentID = "numbered-agent", CustomIdProperty = "Number")]
    public class NumberedPanel
    {
        [SyncProperty]
        public string Name { get; set; }
    }

    /// <summary>
    /// Lacks SyncObject. As an entity it is refused with ArgumentException; as a collection item it
    /// makes the whole call throw.
    /// </summary>
    public class PlainPanel
    {
        [SyncProperty]
        public string Name { get; set; }
    }

    /// <summary>
    /// WorkProcessor posts a synchronized entity's changes to the data-sync store.
    /// </summary>
    public class DataSyncTests
    {
        [Fact]
        public void EachWorkProcessorCallPostsTheEntityWithItsAction()
        {
            var userId = SignedInPriravioUser();
            var panel = new SyncedPanel { Name = "first", Made = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc) };

            WorkProcessor.CreateAddWorkUnit(panel, panel.Id);
            panel.Name = "second";
            WorkProcessor.CreateUpdateWorkUnit(panel, panel.Id);
            WorkProcessor.CreateDeleteWorkUnit(panel, panel.Id);
            WorkProcessor.CreateCollectionUpdateWorkUnit(new List<SyncedPanel>(), panel, panel.Id, "Children");

            var posts = PostsOf(panel.Id);
            // Posts come back in call order. The collection change is posted as an Update.
            Assert.Equal(new[] { ActionType.Create, ActionType.Update, ActionType.Delete, ActionType.Update }, posts.Select(p => p.Action).ToArray());
            Assert.All(posts, p => Assert.Equal("panel-agent", p.AgentId));
            Assert.All(posts, p => Assert.Equal(userId.ToString(), p.UserId));
            Assert.Equal("first", posts[0].Changes["Name"]);
            // DateTime values are posted in round-trip format with the UTC marker.
            Assert.Equal("2020-01-02T03:04:05.0000000Z", posts[0].Changes["Made"]);
            Assert.Equal("second", posts[1].Changes["Name"]);
            // The delete post still carries the entity's current values.
            Assert.Equal("second", posts[2].Changes["Name"]);
            Assert.Equal("", posts[3].Changes["Children"]);
        }

        [Fact]
        public void AddSkipsCollectionsAndAllPostReferencesAsIdsAndPropertyReferencesSerialized()
        {
            SignedInPriravioUser();
            var parent = new SyncedPanel { Name = "parent" };
            var panel = new SyncedPanel { Name = "child", Note = "not synced", Parent = parent, Origin = new Origin { X = 7, Y = 9 } };

            WorkProcessor.CreateAddWorkUnit(panel, panel.Id);
            WorkProcessor.CreateUpdateWorkUnit(panel, panel.Id);
            WorkProcessor.CreateDeleteWorkUnit(panel, panel.Id);

            var posts = PostsOf(panel.Id);
            Assert.Equal(3, posts.Count);
            Assert.DoesNotContain("Children", posts[0].Changes.Keys);
            Assert.Contains("Children", posts[1].Changes.Keys);
            Assert.Contains("Children", posts[2].Changes.Keys);
            Assert.All(posts, p =>
            {
                Assert.DoesNotContain("Note", p.Changes.Keys);
                Assert.DoesNotContain("Id", p.Changes.Keys);
                Assert.Equal(parent.Id.ToString(), p.Changes["Parent"]);
                Assert.Equal("{\"X\":7}", p.Changes["Origin"]);
            });
        }

        [Fact]
        public void CollectionChangePostsTheItemIdsAndRefusesAnUnsynchronizedItem()
        {
            SignedInPriravioUser();
            var panel = new SyncedPanel();
            var children = new List<SyncedPanel> { new SyncedPanel(), new SyncedPanel() };

            WorkProcessor.CreateCollectionUpdateWorkUnit(children, panel, panel.Id, "Children");

            Assert.Equal(children[0].Id + "," + children[1].Id, PostsOf(panel.Id).Single().Changes["Children"]);

            var other = new SyncedPanel();
            // One unsynchronized item rejects the whole collection, so nothing is posted for the
            // owner.
            var error = Assert.Throws<Exception>(() =>
                WorkProcessor.CreateCollectionUpdateWorkUnit(new object[] { new SyncedPanel(), new PlainPanel() }, other, other.Id, "Children"));
            Assert.Contains("SyncObjectAttribute", error.Message);
            Assert.Empty(PostsOf(other.Id));
        }

        [Fact]
        public void CustomIdPropertyTakesTheEntityIdAndTheObjectGetsAGeneratedId()
        {
            SignedInPriravioUser();
            var name = "numbered " + Guid.NewGuid();

            WorkProcessor.CreateUpdateWorkUnit(new NumberedPanel { Name = name }, 42);

            // Found by its unique name, since NumberedPanel has no Id to filter on.
            var post = DataSyncStore.Current.Changes.Single(p => p.Changes.TryGetValue("Name", out var n) && n == name);
            Assert.Equal("numbered-agent", post.AgentId);
            Assert.Equal("42", post.Changes["Number"]);
            Assert.NotEqual(Guid.Empty, post.ObjectId);
        }

        [Fact]
        public void EntityWithoutSyncObjectAttributeIsRefused()
        {
            SignedInPriravioUser();
            var id = Guid.NewGuid();

            var error = Assert.Throws<ArgumentException>(() => WorkProcessor.CreateAddWorkUnit(new PlainPanel { Name = "plain" }, id));

            Assert.Contains("PlainPanel", error.Message);
            Assert.Empty(PostsOf(id));
        }

        private static List<PostedChange> PostsOf(Guid objectId)
        {
            return DataSyncStore.Current.Changes.Where(p => p.ObjectId == objectId).ToList();
        }

        /// <summary>
        /// The server issues the Priravio user id at sign-in: the test user is given one and signs in again.
        /// </summary>
        private static Guid SignedInPriravioUser()
        {
            var provider = TestHost.Provider;
            var current = ApplicationContext.LocalCredentials.PriravioUserId;
            // Reuses an id already issued, so only the first test to run signs in again.
            if (current.HasValue)
            {
                return current.Value;
            }

            var priravioUserId = Guid.NewGuid();
            // The id is stored on the server user first. Only a new sign-in brings it into
            // LocalCredentials, which the assert checks.
            ServerStore.Change(d => d.Users.First(u => u.Id == TestHost.UserId).PriravioUserId = priravioUserId);
            TestHost.SignIn();
            Assert.Equal(priravioUserId, ApplicationContext.LocalCredentials.PriravioUserId);
            return priravioUserId;
        }
    }
}

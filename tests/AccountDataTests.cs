/*
 * Exercises the account-level services that TestHost resolves against the in-memory server data in
 * ServerStore. Each test seeds data through ServerStore.Change, calls a service, then checks both
 * the returned values and the stored data read back with ServerStore.Read. Failure paths are
 * driven by adding call names to UnsupportedCalls, which the tests remove again in a finally block
 * so later tests see a working server. Log checks go through the capturing adapter: CaptureLog
 * empties it and Errors filters what follows. The store, the logger, the event aggregator and
 * LinkNavigationService.Store are shared across tests, so tests use fresh Guids and filter by
 * their own ids instead of counting everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Models;
using Avail.WebAPI.SDK.Server;
using Common.Logging;
using Common.Logging.Simple;
using Hydrogen.Net.Core.Events;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Core.Models.Channels;
using Hydrogen.Net.Services;
using Xunit;

namespace Hydrogen.Net.Tests
{
    /// <summary>
    /// Channel groups, add-in applications, dynamic paths, key cards, links, recent
    /// searches, settings and sync sequences, through the services as the start composes them.
    /// </summary>
    public class AccountDataTests
    {
        /// <summary>
        /// The capturing logger that tests/App.config sets up for the whole run.
        /// </summary>
        private static CapturingLoggerFactoryAdapter mLog => (CapturingLoggerFactoryAdapter)LogManager.Adapter;

        /// <summary>
        /// Forgets what was logged so far.
        /// </summary>
        private static void CaptureLog()
        {
            // Drops every event captured so far, so later checks see only what is logged after
            // this call.
            mLog.Clear();
        }

        /// <summary>
        /// The server errors logged since <see cref="CaptureLog"/> (other parts of the program log
        /// on their own threads meanwhile).
        /// </summary>
        private static List<CapturingLoggerEvent> Errors => mLog.LoggerEvents.Where(e => e.Level == LogLevel.Error && e.MessageObject?.ToString().Contains("StatusCode") == true).ToList();

        /// <summary>
        /// Seeds a channel group straight into the server data, without the service, so a test can
        /// start from a known group; returns the new group's id.
        /// </summary>
        private static Guid AddGroup(string name, params Guid[] channelIds)
        {
            // ChannelIds gets its own list from the params array; a call with no channel ids gives
            // a group with an empty list.
            var group = new ChannelGroup { Id = Guid.NewGuid(), Name = name, ChannelIds = channelIds.ToList() };
            // The group is captured by the lambda and added once inside the store's change.
            ServerStore.Change(d => d.ChannelGroups.Add(group));
            return group.Id;
        }

        /// <summary>
        /// Seeds an add-in application the same way; the fixed name "Add-in" is what
        /// ApplicationChannelGroupsRoundTrip reads back.
        /// </summary>
        private static Guid AddApplication(params Guid[] groupIds)
        {
            var application = new AddinApplication { Id = Guid.NewGuid(), Name = "Add-in", ChannelGroupIds = groupIds.ToList() };
            ServerStore.Change(d => d.Applications.Add(application));
            return application.Id;
        }

        [Fact]
        public async Task ChannelGroupsRoundTrip()
        {
            var groups = TestHost.Get<IChannelGroupService>();
            // The two channel ids let the test check the order ChannelIds keeps as channels are
            // added and removed.
            var first = TestHost.AddChannel("group first", "Read");
            var second = TestHost.AddChannel("group second", "Read");

            // The group is created without an Id; the assertion below shows the server assigns
            // one.
            var created = await groups.CreateChannelGroupAsync(new ChannelGroup { Name = "Drawings", ChannelIds = { first } });
            Assert.NotEqual(Guid.Empty, created.Id);
            Assert.Contains(await groups.GetChannelGroupsAsync(), g => g.Id == created.Id && g.Name == "Drawings");

            created.Name = "Details";
            Assert.Equal("Details", (await groups.UpdateChannelGroupAsync(created)).Name);
            Assert.Equal("Details", (await groups.GetChannelGroupAsync(created.Id)).Name);

            // The composite wraps a channel with only its Id set; the add and remove calls are
            // tried both with a group and a composite and with a group id and a channel id.
            var composite = new CompositeChannel(new Channel { Id = second });
            // Traced: adding second to [first] gives [first, second]; removing first gives
            // [second]; adding first again gives [second, first]; removing second through the
            // composite gives [first]. Added channels go to the end, not into sorted order.
            Assert.Equal(new[] { first, second }, (await groups.AddChannelAsync(created, composite)).ChannelIds);
            Assert.Equal(new[] { second }, (await groups.RemoveChannelAsync(created.Id, first)).ChannelIds);
            Assert.Equal(new[] { second, first }, (await groups.AddChannelAsync(created.Id, first)).ChannelIds);
            Assert.Equal(new[] { first }, (await groups.RemoveChannelAsync(created, composite)).ChannelIds);

            // The application references the group so the effect of deleting the group on
            // applications can be checked.
            var application = AddApplication(created.Id);
            Assert.Equal(new[] { application }, (await groups.GetApplicationsAsync(created.Id)).Select(a => a.Id));

            Assert.True(await groups.DeleteChannelGroupAsync(created.Id));
            Assert.Null(await groups.GetChannelGroupAsync(created.Id));
            // After the delete the application no longer lists the group; it had only that one, so
            // its list is empty.
            Assert.Empty(ServerStore.Read(d => d.Applications.Single(a => a.Id == application).ChannelGroupIds));
        }

        [Fact]
        public async Task ApplicationChannelGroupsRoundTrip()
        {
            var applications = TestHost.Get<IAddinApplicationService>();
            var first = AddGroup("application first");
            var second = AddGroup("application second");
            // The application starts with first as its only group.
            var application = AddApplication(first);

            Assert.Equal("Add-in", (await applications.GetAsync(application)).Name);
            Assert.Contains(await applications.GetAsync(), a => a.Id == application);
            Assert.Equal(new[] { first }, (await applications.GetChannelGroupsAsync(application)).Select(g => g.Id));

            // The update replaces the whole list with the ids of the passed application, so
            // [first] becomes [second].
            Assert.True(await applications.UpdateChannelGroupsAsync(application, new AddinApplication { ChannelGroupIds = { second } }));
            Assert.Equal(new[] { second }, (await applications.GetChannelGroupsAsync(application)).Select(g => g.Id));

            Assert.True(await applications.AddChannelGroupAsync(application, first));
            // The order after adding is not fixed; ordering by g == second puts first (false)
            // before second (true), so the comparison does not depend on it.
            Assert.Equal(new[] { first, second }, (await applications.GetChannelGroupsAsync(application)).Select(g => g.Id).OrderBy(g => g == second));

            Assert.True(await applications.RemoveChannelGroupAsync(application, second));
            Assert.Equal(new[] { first }, (await applications.GetChannelGroupsAsync(application)).Select(g => g.Id));
        }

        [Fact]
        public async Task MethodNotAllowedGivesTheEmptyFallbackWithoutLog()
        {
            var applications = TestHost.Get<IAddinApplicationService>();
            var groups = TestHost.Get<IChannelGroupService>();
            var channel = TestHost.AddChannel("not allowed", "Read");
            var group = AddGroup("not allowed", channel);
            var application = AddApplication(group);
            // The log is cleared before calls are refused, so Errors below holds only what these
            // calls log.
            CaptureLog();
            // While these call names are listed, the server refuses the application and channel
            // group calls; the test name calls this refusal method not allowed.
            ServerStore.Change(d => d.UnsupportedCalls.AddRange(new[] { "Applications", "ChannelGroups" }));
            try
            {
                // Each refused call falls back by return type: collections come back empty, single
                // objects null, and success flags false.
                Assert.Empty(await applications.GetChannelGroupsAsync(application));
                Assert.Null(await applications.GetAsync(application));
                Assert.Empty(await applications.GetAsync());
                Assert.False(await applications.UpdateChannelGroupsAsync(application, new AddinApplication()));
                Assert.False(await applications.AddChannelGroupAsync(application, group));
                Assert.False(await applications.RemoveChannelGroupAsync(application, group));

                // The channel group service follows the same fallbacks, including null for create,
                // update, add and remove.
                Assert.Empty(await groups.GetChannelGroupsAsync());
                Assert.Null(await groups.GetChannelGroupAsync(group));
                Assert.Null(await groups.CreateChannelGroupAsync(new ChannelGroup { Name = "refused" }));
                Assert.Null(await groups.UpdateChannelGroupAsync(new ChannelGroup { Id = group }));
                Assert.Null(await groups.AddChannelAsync(group, channel));
                Assert.Null(await groups.RemoveChannelAsync(group, channel));
                Assert.False(await groups.DeleteChannelGroupAsync(group));
                Assert.Empty(await groups.GetApplicationsAsync(group));
            }
            finally
            {
                // Runs even when an assertion fails, so other tests sharing the store are not left
                // with refused calls.
                ServerStore.Change(d => d.UnsupportedCalls.RemoveAll(c => c == "Applications" || c == "ChannelGroups"));
            }

            // A refusal is not logged as an error.
            Assert.Empty(Errors);
            // The refused calls changed nothing: the group still holds its channel and the
            // application its group.
            Assert.Equal(new[] { channel }, ServerStore.Read(d => d.ChannelGroups.Single(g => g.Id == group).ChannelIds));
            Assert.Equal(new[] { group }, ServerStore.Read(d => d.Applications.Single(a => a.Id == application).ChannelGroupIds));
        }

        [Fact]
        public async Task OtherServerErrorsAreLoggedWithTheSameFallback()
        {
            var applications = TestHost.Get<IAddinApplicationService>();
            var groups = TestHost.Get<IChannelGroupService>();
            // An id the store does not hold, so the server answers NotFound.
            var unknown = Guid.NewGuid();
            CaptureLog();

            Assert.Empty(await applications.GetChannelGroupsAsync(unknown));
            // The application is seeded with no groups; adding an unknown group to it fails.
            Assert.False(await applications.AddChannelGroupAsync(AddApplication(), unknown));
            // The group is seeded with no channels; adding an unknown channel returns null.
            Assert.Null(await groups.AddChannelAsync(AddGroup("missing channel"), unknown));
            Assert.False(await groups.DeleteChannelGroupAsync(unknown));

            // One error per failing call. Errors rereads the log on each access, so both checks
            // see what is logged at that moment.
            Assert.Equal(4, Errors.Count);
            Assert.All(Errors, e => Assert.Contains("StatusCode = 'NotFound'", e.MessageObject.ToString()));
        }

        [Fact]
        public async Task DynamicPathsAndConfigRoundTrip()
        {
            var service = TestHost.Get<IDynamicPathService>();
            // The config value is a UNC path string, read back unchanged below.
            var config = new DynamicPathConfig { Id = Guid.NewGuid(), Name = "Projects", Value = @"\\server\projects" };
            var kept = new DynamicPath { Id = Guid.NewGuid(), Path = TestHost.PathOf("dynamic", "old") };
            ServerStore.Change(d =>
            {
                d.DynamicPathConfig.Add(config);
                d.DynamicPaths.Add(kept);
            });
            var added = TestHost.PathOf("dynamic", "added");
            var replaced = TestHost.PathOf("dynamic", "replaced");

            // The first path has no Id and is stored with a generated one; the second reuses
            // kept.Id, so it replaces the stored path instead of adding a second entry.
            await service.AddDynamicPathsAsync(new List<IDynamicPath> { new DynamicPath { Path = added }, new DynamicPath { Id = kept.Id, Path = replaced } });

            // The service returns interface items; Cast exposes Id and Path for the checks.
            var paths = (await service.GetDynamicPathsAsync()).Cast<DynamicPath>().ToList();
            Assert.Contains(paths, p => p.Path == added && p.Id != Guid.Empty);
            Assert.Equal(replaced, paths.Single(p => p.Id == kept.Id).Path);
            var read = (await service.GetDynamicPathConfigAsync()).Cast<DynamicPathConfig>().Single(c => c.Id == config.Id);
            Assert.Equal(new[] { "Projects", @"\\server\projects" }, new[] { read.Name, read.Value });
        }

        [Fact]
        public async Task KeyCardLayoutsComeBackWithEachCardsParent()
        {
            var channel = TestHost.AddChannel("key cards", "Read");
            var other = TestHost.AddChannel("other key cards", "Read");
            ServerStore.Change(d =>
            {
                // Two layouts belong to channel and one to other, so filtering by channel can be
                // checked; the key cards are built without a Parent.
                d.KeyCardLayouts.Add(new KeyCardLayout { Id = Guid.NewGuid(), ChannelId = channel, Name = "Doors", KeyCards = { new KeyCard { Key = "Width" }, new KeyCard { Key = "Height" } } });
                d.KeyCardLayouts.Add(new KeyCardLayout { Id = Guid.NewGuid(), ChannelId = channel, Name = "Walls", KeyCards = { new KeyCard { Key = "Type" } } });
                d.KeyCardLayouts.Add(new KeyCardLayout { Id = Guid.NewGuid(), ChannelId = other, Name = "Other", KeyCards = { new KeyCard { Key = "Type" } } });
            });

            var layouts = (await TestHost.Get<IKeyCardsService>().GetLayoutsByChannel(channel)).ToList();

            // Only the two layouts of channel come back, in the order they were added.
            Assert.Equal(new[] { "Doors", "Walls" }, layouts.Select(l => l.Name));
            Assert.Equal(new[] { 2, 1 }, layouts.Select(l => l.KeyCards.Count));
            // Assert.Same checks reference identity: each card's Parent is the layout object that
            // holds it, not an equal copy.
            Assert.All(layouts, l => Assert.All(l.KeyCards, c => Assert.Same(l, c.Parent)));
        }

        [Fact]
        public async Task CreatedLinkIsStoredByUrlAndFetchedBack()
        {
            // A link with a channel and two content ids, to compare after the round trip.
            var link = new Link { ChannelId = Guid.NewGuid(), ContentIds = { Guid.NewGuid(), Guid.NewGuid() } };
            // CreateLinkAsync returns a URL string, which Store accepts below.
            var url = await TestHost.Get<ILinkService>().CreateLinkAsync(link);

            Assert.True(LinkNavigationService.Store(url).IsValid);
            // IsType passes only when the fetched object's runtime type is exactly Link, and
            // returns it typed for the checks.
            var fetched = Assert.IsType<Link>(await TestHost.Get<ILinkNavigationService>().Get());

            Assert.Equal(link.ChannelId, fetched.ChannelId);
            Assert.Equal(link.ContentIds, fetched.ContentIds);
        }

        [Fact]
        public async Task StoreMarksEmptyOrMalformedLinksInvalidAndAnnouncesThem()
        {
            var announced = new List<NavigationEvents.LinkAvailableEventArgs>();
            // Records every announcement; the handler adds to the list in the order the events are
            // published.
            EventAggregator.GetEvent<NavigationEvents.LinkAvailableEvent>().Subscribe(announced.Add);
            var navigation = TestHost.Get<ILinkNavigationService>();

            Assert.False(LinkNavigationService.Store("").IsValid);
            Assert.False(LinkNavigationService.Store("no link at all").IsValid);
            // A bare link URL with nothing after it is still marked valid, yet Get then returns
            // null for it.
            Assert.True(LinkNavigationService.Store("avail://link/").IsValid);
            Assert.Null(await navigation.Get());

            // Every Store call announces, valid or not, in call order, carrying the text it was
            // given.
            Assert.Equal(new[] { "", "no link at all", "avail://link/" }, announced.Select(a => a.Link));
            // Validity per call, traced: the empty string and plain text are invalid, the bare URL
            // valid.
            Assert.Equal(new[] { false, false, true }, announced.Select(a => a.IsValid));
        }

        [Fact]
        public async Task GetTakesTheLastStoredLinkAndClearsTheCache()
        {
            var links = TestHost.Get<ILinkService>();
            var navigation = TestHost.Get<ILinkNavigationService>();
            var last = new Link { ChannelId = Guid.NewGuid() };
            // Two links are stored one after another; only the later one is fetched back.
            LinkNavigationService.Store(await links.CreateLinkAsync(new Link { ChannelId = Guid.NewGuid() }));
            LinkNavigationService.Store(await links.CreateLinkAsync(last));

            Assert.Equal(last.ChannelId, ((Link)await navigation.Get()).ChannelId);
            // A second Get returns null, so Get empties what Store kept.
            Assert.Null(await navigation.Get());
        }

        [Fact]
        public async Task RecentSearchesComeBackByChannelAndPrefixAndOneIsDeleted()
        {
            var service = TestHost.Get<IRecentSearchesService>();
            // Recent searches take the channel id as a string.
            var channel = Guid.NewGuid().ToString();
            // Searches are dated from one hour back; wall i is dated i minutes after start, so
            // wall 11 is newest.
            var start = DateTime.UtcNow.AddHours(-1);
            ServerStore.Change(d =>
            {
                // Twelve matching wall searches, a door search, and two decoys that differ only by
                // channel or by user.
                for (var i = 0; i < 12; i++)
                {
                    d.RecentSearches.Add(new RecentSearchRecord { Id = Guid.NewGuid(), UserId = TestHost.UserId, ChannelId = channel, SearchText = "wall " + i, DateCreated = start.AddMinutes(i) });
                }
                d.RecentSearches.Add(new RecentSearchRecord { Id = Guid.NewGuid(), UserId = TestHost.UserId, ChannelId = channel, SearchText = "door", DateCreated = start });
                d.RecentSearches.Add(new RecentSearchRecord { Id = Guid.NewGuid(), UserId = TestHost.UserId, ChannelId = Guid.NewGuid().ToString(), SearchText = "wall other channel", DateCreated = start });
                d.RecentSearches.Add(new RecentSearchRecord { Id = Guid.NewGuid(), UserId = Guid.NewGuid(), ChannelId = channel, SearchText = "wall other user", DateCreated = start });
            });

            var walls = await service.GetRecentSearchesAsync(channel, "wall");
            // Traced: Range(2, 10) is 2 to 11, reversed to 11 down to 2. Results come newest first
            // and at most ten, so wall 0 and wall 1 fall away, and both decoys are excluded.
            Assert.Equal(Enumerable.Range(2, 10).Reverse().Select(i => "wall " + i), walls.Select(s => s.SearchText));

            // The prefix do matches only the door search.
            var door = Assert.Single(await service.GetRecentSearchesAsync(channel, "do"));
            await service.DeleteRecentSearch(door);
            Assert.Empty(await service.GetRecentSearchesAsync(channel, "do"));
            // Without a prefix the twelve walls still match, more than ten, so the count stays at
            // the limit of ten.
            Assert.Equal(10, (await service.GetRecentSearchesAsync(channel)).Count);
        }

        [Fact]
        public async Task BadPathsAreKeptAndClearedAndPlanDownloadLocationRoundTrips()
        {
            var settings = TestHost.Get<AVAIL.Infrastructure.Interfaces.ISettingsService>();
            var bad = TestHost.PathOf("bad", Guid.NewGuid().ToString("N"));
            // The same path is added twice; one MarkPathAsGood below still clears it.
            settings.AddBadPath(bad);
            settings.AddBadPath(bad);
            Assert.True(settings.IsBadPath(bad));
            // Matching is on the whole path: a longer path that starts with a bad one is not bad.
            Assert.False(settings.IsBadPath(bad + "x"));
            settings.MarkPathAsGood(bad);
            Assert.False(settings.IsBadPath(bad));

            var location = TestHost.PathOf("downloads", Guid.NewGuid().ToString("N"));
            // Saving returns the plan, whose DownloadLocation holds the new value.
            Assert.Equal(location, (await settings.SavePlanDownloadLocationAsync(location)).DownloadLocation);
            Assert.Equal(location, await settings.GetPlanDownloadLocationAsync());
            // The location is stored on the plan of TestHost.AccountId.
            Assert.Equal(location, ServerStore.Read(d => d.Plans.Single(p => p.AccountId == TestHost.AccountId).DownloadLocation));
            ServerStore.Change(d => d.UnsupportedCalls.Add("Plans.SavePlanAsync"));
            try
            {
                // With the plan save refused, saving returns null instead of throwing.
                Assert.Null(await settings.SavePlanDownloadLocationAsync(location + "x"));
            }
            finally
            {
                ServerStore.Change(d => d.UnsupportedCalls.Remove("Plans.SavePlanAsync"));
            }
        }

        [Fact]
        public void SequencesAnnounceBeginAndTheObjectsEndWhenItsLastSequenceCloses()
        {
            var sync = TestHost.Get<ISynchronizationService>();
            var objectId = Guid.NewGuid();
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            var begun = new List<ISynchronizationSequence>();
            var ended = new List<ISynchronizationSequence>();
            var allEnded = 0;
            // The handlers lock the lists, which allows for events being raised on other threads.
            EventAggregator.GetEvent<ObjectBeginSynchronizingEvent>().Subscribe(s => { lock (begun) { begun.Add(s); } });
            EventAggregator.GetEvent<ObjectEndSynchronizingEvent>().Subscribe(s => { lock (ended) { ended.Add(s); } });
            // Counts AllEndSynchronizingEvent for the final check against begun.
            EventAggregator.GetEvent<AllEndSynchronizingEvent>().Subscribe(() => allEnded++);

            sync.BeginSequence(first, objectId, typeof(Channel));
            sync.BeginSequence(second, objectId, typeof(Channel));
            // The server records both sequences of the object, in the order they were begun.
            Assert.Equal(new[] { first, second }, ServerStore.Read(d => d.SyncSequences.Where(s => s.ObjectId == objectId).Select(s => s.SequenceId).ToList()));
            // Beginning a sequence again is tolerated: it stays tracked once and the server's refusal is not an error.
            sync.BeginSequence(first, objectId, typeof(Channel));
            // Looks at all captured events, not only those with a status code, for an error naming
            // the first sequence id.
            Assert.DoesNotContain(mLog.LoggerEvents.ToList(), e => e.Level == LogLevel.Error && e.MessageObject?.ToString().Contains(first.ToString()) == true);

            sync.GetActiveSequences();
            // Each sequence of the object has been announced exactly once, in begin order, even
            // though first was begun twice.
            Assert.Equal(new[] { first, second }, begun.Where(s => s.ObjectId == objectId).Select(s => s.SequenceId));

            sync.CompleteSequence(first, objectId, typeof(Channel));
            // Completing first while second is still open raises no end event for the object.
            Assert.DoesNotContain(ended, s => s.ObjectId == objectId);

            sync.CompleteSequence(second, objectId, typeof(Channel));
            // Closing the object's last sequence raises the end event once, carrying that
            // sequence.
            Assert.Equal(new[] { second }, ended.Where(s => s.ObjectId == objectId).Select(s => s.SequenceId));

            begun.Clear();
            sync.GetActiveSequences();
            // Once both sequences are complete, GetActiveSequences no longer announces the object.
            Assert.DoesNotContain(begun, s => s.ObjectId == objectId);
            // Every sequence of the test run has closed unless another job left one open.
            Assert.Equal(begun.Count == 0, allEnded > 0);
        }
    }
}

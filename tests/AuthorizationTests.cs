/*
 * Checks the providers behind the authorization service that AddAvail registers, using channels
 * and users written straight into the server's data through ServerStore. Users come from SignIn,
 * which adds an account, an optional plan and a user, then logs in through the SDK client;
 * channels come from TestHost and ChannelTests, and ChannelOf reads them back through the channel
 * service. Each check builds argument objects (On, Edit, Index) and turns the provider's answer
 * into an "error code, space, alert type" string via Outcome. Both also runs the asynchronous path
 * and fails the test unless it matches the synchronous one. The tests then compare that string
 * with the expected refusal or OK.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Clients;
using Avail.WebAPI.SDK.Models;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.Core.Authorization;
using Hydrogen.Net.Core.Authorization.Arguments;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Services;
using Hydrogen.Net.Services.Authorizations;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Hydrogen.Net.Tests
{
    /// <summary>
    /// The providers of the authorization service from AddAvail answer from the channel's
    /// and the user's claims with the error codes of their code.
    /// </summary>
    public class AuthorizationTests
    {
        /// <summary>
        /// The Outcome string every allowing check is compared against; refusals differ in the
        /// code, the alert type or both.
        /// </summary>
        private const string OK = "E0000000 none";

        /// <summary>
        /// Rights for the "all rights" channel, so that every check in
        /// ChannelRightsAllowWithTheClaimAndRefuseWithoutLoadingMissingClaims can pass on it.
        /// </summary>
        private static readonly string[] ALL_ACTIONS = { "Read", "Flag", "Share", "Delete", "RemoveContent", "OpenLocation", "OpenContent", "DefineDownload", "Download" };

        private static ILocalCredentials User
        {
            get
            {
                // The resolved login service is thrown away; it is resolved only so that the test
                // host has built it before LocalCredentials is read.
                TestHost.Get<ILoginService>();
                return ApplicationContext.LocalCredentials;
            }
        }

        /// <summary>
        /// The cast to the concrete type is what gives access to the generic Authorize&lt;T&gt; and
        /// AuthorizeAsync&lt;T&gt;; if another implementation were registered last, it would throw
        /// InvalidCastException.
        /// </summary>
        private static AuthorizationService Service => (AuthorizationService)TestHost.Get<IAuthorizationService>();

        /// <summary>
        /// Blocks on the task; for a channel the user cannot see, the result is null (see
        /// ChannelTests).
        /// </summary>
        private static IChannel ChannelOf(Guid id) => TestHost.Get<IChannelService>().GetChannelAsync(id).Result;

        /// <summary>
        /// The provider's error code and alert type; its synchronous and asynchronous paths must agree.
        /// </summary>
        private static string Both<T>(IAuthorizationArgs args) where T : AbstractAuthorizeProvider
        {
            // The synchronous answer is taken first and returned; the asynchronous one only has to
            // equal it, otherwise Assert.Equal fails the test.
            var result = Outcome(Service.Authorize<T>(args));
            Assert.Equal(result, Async<T>(args));
            return result;
        }

        private static string Async<T>(IAuthorizationArgs args, CancellationToken ct = default(CancellationToken)) where T : AbstractAuthorizeProvider
        {
            // Blocks on the task. A cancelled token does not surface as an exception here: the
            // marketplace test expects the refusal string back.
            return Outcome(Service.AuthorizeAsync<T>(args, ct).Result);
        }

        /// <summary>
        /// For example, ErrorCode "E0000015" with alert type Alert gives "E0000015 Alert". The
        /// alert type's text is compared with its exact casing ("none", "error", "Sticky"...).
        /// </summary>
        private static string Outcome(IAuthorizationResult result) => result.ErrorCode + " " + result.AlertType;

        private static T On<T>(IChannel channel, ILocalCredentials user = null) where T : ChannelAuthorizationArgs, new()
        {
            // A null user falls back to the signed-in test user. The channel may itself be null,
            // as DownloadLocationWithoutChannelFollowsTheUsersPlanClaim passes.
            return new T { Credentials = user ?? User, TargetChannel = channel };
        }

        /// <summary>
        /// Signs in at the server as a new user of a new account with the given plan and settings.
        /// </summary>
        private static LocalCredentials SignIn(Plan plan, params string[] settings)
        {
            // A fresh address on every call, so repeated sign-ins in one run never match an
            // existing user.
            var email = Guid.NewGuid().ToString("N") + "@example.test";
            var account = Guid.NewGuid();
            ServerStore.Change(d =>
            {
                // Every call also creates its own account and namespace, so the new user shares
                // nothing with the test account.
                d.Accounts.Add(new AccountRecord { Id = account, Name = "Other account", NamespaceId = Guid.NewGuid() });
                // A null plan leaves the account without any plan; the caller's Plan object is
                // changed in place to point at the new account.
                if (plan != null)
                {
                    plan.AccountId = account;
                    d.Plans.Add(plan);
                }
                var user = new UserRecord { Id = Guid.NewGuid(), Email = email, Password = "pw", DisplayName = "Other User", AccountId = account };
                foreach (var setting in settings)
                {
                    // Each setting is stored as the string "true"; a repeated name only writes the
                    // same key again.
                    user.Settings[setting] = "true";
                }
                d.Users.Add(user);
            });
            // Logs in with the address and password just stored, so the returned credentials carry
            // the new user's plan and settings.
            return SignIn(new Credentials { email = email, password = "pw" });
        }

        private static LocalCredentials SignIn(Credentials credentials)
        {
            // Every login gets a new InstanceId. Null credentials are passed through unchanged,
            // which is how Anonymous signs in.
            return new LocalCredentials(new AvailClient(null).Login.LoginAsync(new LoginDTO { InstanceId = Guid.NewGuid(), Credentials = credentials }).Result);
        }

        /// <summary>
        /// Tests expect this user to be refused wherever a signed-in user is needed (E0000018,
        /// E0000021, E0000024).
        /// </summary>
        private static LocalCredentials Anonymous => SignIn((Credentials)null);

        private static string Index(ILocalCredentials user, IChannel channel, int count, params IContent[] content)
        {
            // With no content given, Content is set to null rather than to an empty array, so the
            // provider sees no content list at all.
            var args = new IndexContentAuthArgs { Credentials = user, TargetChannel = channel, ContentCount = count, Content = content.Any() ? content : null };
            // Only the asynchronous path is checked for indexing, unlike the checks that go
            // through Both.
            return Async<IndexContentAuthorization>(args);
        }

        private static EditChannelAuthArgs Edit(IChannel channel, string name = null, string description = null, string location = null)
        {
            var args = On<EditChannelAuthArgs>(channel);
            // Fields not named keep the channel's current values, so only named fields count as
            // changed.
            args.NewChannelName = name ?? channel.Name;
            args.NewChannelDescription = description ?? channel.Description;
            args.NewChannelDownloadLocation = location ?? channel.DownloadLocation;
            return args;
        }

        [Fact]
        public void ServiceFromAddAvailAnswersWithItsProviders()
        {
            // AddAvail leaves two registrations of the interface. Resolving a single service gives
            // the last one, which is the one tested below.
            var registered = TestHost.Provider.GetServices<IAuthorizationService>().ToList();
            Assert.Equal(2, registered.Count);
            Assert.Same(registered.Last(), TestHost.Get<IAuthorizationService>());

            var editable = ChannelOf(TestHost.AddChannel("editable", "Read", "Edit"));
            var readOnly = ChannelOf(ChannelTests.AddSharedChannel("read only", new[] { "Read" }));

            Assert.Equal(OK, Both<EditChannelAuthorize>(Edit(editable)));
            // The read-only shared channel lacks Edit, so even an edit that changes nothing is
            // refused.
            Assert.Equal("E0000015 Alert", Both<EditChannelAuthorize>(Edit(readOnly)));
        }

        [Fact]
        public void ChannelRightsAllowWithTheClaimAndRefuseWithoutLoadingMissingClaims()
        {
            var all = TestHost.AddChannel("all rights", ALL_ACTIONS);
            var readOnly = ChannelOf(ChannelTests.AddSharedChannel("read only", new[] { "Read" }));
            // Each check is paired with the exact outcome it must give on a channel where the user
            // has only Read.
            var checks = new (Func<IChannel, string> check, string refused)[]
            {
                (c => Both<AddFlagAuthorize>(On<FlagAuthArgs>(c)), "E0000005 error"),
                (c => Both<RemoveFlagAuthorize>(On<FlagAuthArgs>(c)), "E0000010 Sticky"),
                (c => Both<ShareChannelAuthorize>(On<ShareChannelAuthArgs>(c)), "E0000011 Sticky"),
                (c => Both<DeleteChannelAuthorize>(On<EditChannelAuthArgs>(c)), "E0000007 Alert"),
                (c => Both<RemoveContentAuthorization>(On<RemoveContentAuthArgs>(c)), "E0000015 Sticky"),
                (c => Both<OpenLocationAuthorize>(On<OpenLocationAuthArgs>(c)), "E0000016 Stop"),
                (c => Both<OpenContentAuthorize>(On<OpenContentAuthArgs>(c)), "E0000009 Stop"),
                (c => Both<DefineDownloadLocationAuthorize>(On<DefineDownloadLocationAuthArgs>(c)), "E0000012 Alert"),
                (c => Both<DownloadContentAuthorize>(new DownloadContentAuthArgs { Credentials = User, SourceChannels = new[] { c } }), "E0000008 Alert")
            };

            // On the channel with every right, each check returns OK.
            Assert.Equal(checks.Select(c => OK), checks.Select(c => c.check(ChannelOf(all))));
            // On the read-only channel, each check returns its own refusal, in the order of the
            // array.
            Assert.Equal(checks.Select(c => c.refused), checks.Select(c => c.check(readOnly)));
            // A channel whose claims were never loaded gets them from the server first.
            Assert.Equal(checks.Select(c => OK), checks.Select(c => c.check(new Channel { Id = all })));
            // A channel holding only its Id: LoadClaimsAuthorization must fill in its claims from
            // the server.
            var bare = new Channel { Id = all };
            Assert.Equal(OK, Both<LoadClaimsAuthorization>(On<ChannelAuthorizationArgs>(bare)));
            // After loading, the Download right can be read from the bare channel object itself.
            Assert.True(bare.GetObject<bool>("Channel.{0}.Download"));

            // The user holds OpenContent here, but the IsLocked flag still refuses. It gives the
            // same code as a missing right (E0000009) with alert type Workflow instead of Stop.
            var locked = ChannelOf(ChannelTests.AddSharedChannel("locked", new[] { "Read", "OpenContent" }, "IsLocked"));
            Assert.Equal("E0000009 Workflow", Both<OpenContentAuthorize>(On<OpenContentAuthArgs>(locked)));
        }

        [Fact]
        public void DownloadIsAllowedWhenAnySourceChannelGrantsIt()
        {
            var readOnly = ChannelOf(ChannelTests.AddSharedChannel("read only", new[] { "Read" }));
            var downloadable = ChannelOf(TestHost.AddChannel("downloadable", "Read", "Download"));

            Func<IChannel[], string> download = channels => Both<DownloadContentAuthorize>(new DownloadContentAuthArgs { Credentials = User, SourceChannels = channels });

            // The read-only channel alone would refuse, but one granting source is enough.
            Assert.Equal(OK, download(new[] { readOnly, downloadable }));
            // With no source channels at all, nothing grants the right, so the answer is the same
            // refusal as on the read-only channel.
            Assert.Equal("E0000008 Alert", download(new IChannel[0]));
        }

        [Fact]
        public void EditChannelRefusesTheFirstChangedFieldWithoutItsRight()
        {
            var editOnly = ChannelOf(TestHost.AddChannel("edit only", "Edit"));
            var nameOnly = ChannelOf(TestHost.AddChannel("edit name", "Edit", "EditName"));
            var every = ChannelOf(TestHost.AddChannel("edit all", "Edit", "EditName", "EditDescription", "DefineDownload"));

            // Edit alone allows no field change: the name needs EditName (E0000014), the
            // description EditDescription (E0000013) and the location DefineDownload (E0000012).
            Assert.Equal("E0000014 Alert", Both<EditChannelAuthorize>(Edit(editOnly, name: "renamed")));
            Assert.Equal("E0000013 Alert", Both<EditChannelAuthorize>(Edit(editOnly, description: "about")));
            Assert.Equal("E0000012 Alert", Both<EditChannelAuthorize>(Edit(editOnly, location: TestHost.Root)));
            // The name passes with EditName, so the refusal comes from the description, the next
            // changed field.
            Assert.Equal("E0000013 Alert", Both<EditChannelAuthorize>(Edit(nameOnly, "renamed", "about")));
            Assert.Equal(OK, Both<EditChannelAuthorize>(Edit(every, "renamed", "about", TestHost.Root)));
        }

        [Fact]
        public void DownloadLocationWithoutChannelFollowsTheUsersPlanClaim()
        {
            // With no channel, the test user lacks the right and is refused.
            Assert.Equal("E0000006 Alert", Both<DefineDownloadLocationAuthorize>(On<DefineDownloadLocationAuthArgs>(null)));
            // The user from SignIn has no plan at all, only the DefineDownload setting, and is
            // allowed.
            Assert.Equal(OK, Both<DefineDownloadLocationAuthorize>(On<DefineDownloadLocationAuthArgs>(null, SignIn(null, "DefineDownload"))));
        }

        [Fact]
        public void UnpaidPlanCannotUseTheApplication()
        {
            // The test user's plan status is TRIAL, which this provider refuses with a modal
            // alert.
            Assert.Equal("TRIAL", User.GetObject<string>("PlanStatus"));
            Assert.Equal("E0000022 Modal", Both<UseApplicationAuthorization>(new TagEditorAuthArgs { Credentials = User }));
            // A GOOD, licensed plan passes.
            Assert.Equal(OK, Both<UseApplicationAuthorization>(new TagEditorAuthArgs { Credentials = SignIn(new Plan { Status = "GOOD", IsLicensed = true }) }));
        }

        [Fact]
        public void UserClaimProvidersFollowTheUsersSettingsLicenceAndSignIn()
        {
            // This user holds the settings that PublisherAuthorize and ResyncContentAuthorization
            // look for, on a GOOD, licensed plan.
            var paid = SignIn(new Plan { Status = "GOOD", IsLicensed = true }, "PublishMode", "Content.Resync");
            var channel = ChannelOf(TestHost.AddChannel("consumed", "Read"));
            // Shared with nobody else's rights for the test user, then marked global on the server
            // below.
            var globalId = ChannelTests.AddSharedChannel("global", null);
            ServerStore.Change(d => d.Channels.First(c => c.Id == globalId).IsGlobal = true);
            Func<ILocalCredentials, TagEditorAuthArgs> by = user => new TagEditorAuthArgs { Credentials = user };

            // The test user has neither setting, so it is refused by both setting-based providers
            // and allowed by the other user.
            Assert.Equal("E0000015 Sticky", Both<PublisherAuthorize>(by(User)));
            Assert.Equal(OK, Both<PublisherAuthorize>(by(paid)));
            Assert.Equal("E0000020 Sticky", Both<ResyncContentAuthorization>(by(User)));
            Assert.Equal(OK, Both<ResyncContentAuthorization>(by(paid)));
            Assert.Equal(OK, Both<TagEditorAuthorize>(by(User)));
            // The tag editor only needs a signed-in user: the test user passes and the anonymous
            // one is refused.
            Assert.Equal("E0000021 Toast", Both<TagEditorAuthorize>(by(Anonymous)));
            // Consuming a non-global channel is refused for the test user, but allowed on the
            // global channel or for the paid user.
            Assert.Equal("E0000023 warning", Both<ConsumeChannelAuthorize>(On<ChannelAuthorizationArgs>(channel)));
            Assert.Equal(OK, Both<ConsumeChannelAuthorize>(On<ChannelAuthorizationArgs>(ChannelOf(globalId))));
            Assert.Equal(OK, Both<ConsumeChannelAuthorize>(On<ChannelAuthorizationArgs>(channel, paid)));
        }

        [Fact]
        public void IndexContentRefusesAnonymousUsersThenChannelsWithoutTheRight()
        {
            var writable = ChannelOf(TestHost.AddChannel("writable", "Read", "IndexContent"));
            var readOnly = ChannelOf(ChannelTests.AddSharedChannel("read only", new[] { "Read" }));

            Assert.Equal(OK, Index(User, writable, 1));
            // The anonymous check comes before the channel rights, since the channel here grants
            // IndexContent.
            Assert.Equal("E0000018 none", Index(Anonymous, writable, 1));
            Assert.Equal("E0000015 Alert", Index(User, readOnly, 1));
        }

        [Fact]
        public void IndexContentLimitCountsChannelContentPlusIncomingAgainstThePlan()
        {
            // A GOOD plan with a threshold of 10, against the test user's TRIAL plan.
            var paid = SignIn(new Plan { Status = "GOOD", IsLicensed = true, ContentThreshold = 10 });
            var channel = ChannelOf(TestHost.AddChannel("limited", "Read", "IndexContent"));
            TestHost.AddContent("one", TestHost.PathOf("limit", "1.rvt"), channel.Id);
            // The channel now holds 2 items, which count together with the incoming ones.
            TestHost.AddContent("two", TestHost.PathOf("limit", "2.rvt"), channel.Id);

            // The test user: 2 + 98 = 100 is allowed and 2 + 99 = 101 is refused with Stop.
            Assert.Equal(OK, Index(User, channel, 98));
            Assert.Equal("E0000019 Stop", Index(User, channel, 99));
            // The paid user: 2 + 8 = 10 reaches the threshold and passes, while 2 + 9 = 11 is
            // refused with Warning.
            Assert.Equal(OK, Index(paid, channel, 8));
            Assert.Equal("E0000019 Warning", Index(paid, channel, 9));
        }

        [Fact]
        public void IndexContentRefusesContentThatMayNotBeCopied()
        {
            var target = ChannelOf(TestHost.AddChannel("target", "Read", "IndexContent"));
            var copyable = ChannelOf(TestHost.AddChannel("copyable", "Read", "Copy"));
            var readOnly = ChannelOf(ChannelTests.AddSharedChannel("read only", new[] { "Read" }));
            var content = TestHost.Get<IContentService>();
            // This content lives in a channel granting Copy; the next lives in a channel with only
            // Read.
            var mayCopy = content.GetAsync(TestHost.AddContent("may copy", TestHost.PathOf("copy", "a.rvt"), copyable.Id)).Result;
            var mayNotCopy = content.GetAsync(TestHost.AddContent("may not copy", TestHost.PathOf("copy", "b.rvt"), readOnly.Id)).Result;

            Assert.Equal(OK, Index(User, target, 1, mayCopy));
            // One item that may not be copied is enough to refuse the whole batch, even beside a
            // copyable one.
            Assert.Equal("E0000028 Workflow", Index(User, target, 2, mayCopy, mayNotCopy));
        }

        [Fact]
        public void CreateChannelCountsOriginalWritableChannelsAgainstThePlan()
        {
            TestHost.AddChannel("original", "Read", "IndexContent");
            // Counts the user's writable channels that are originals, meaning no source or itself
            // as source.
            var originals = TestHost.Get<IChannelService>().GetAllWriteAsync().Result.Count(c => c.SourceChannelId == Guid.Empty || c.SourceChannelId == c.Id);
            // A threshold one above the current count, so one more original can be created before
            // the limit is reached.
            var paid = SignIn(new Plan { Status = "GOOD", IsLicensed = true, ChannelThreshold = originals + 1 });
            var copy = TestHost.AddChannel("copy", "Read", "IndexContent");
            // Giving the channel a foreign source makes it a copy, so it does not raise the count
            // and create(paid) below still passes.
            ServerStore.Change(d => d.Channels.First(c => c.Id == copy).SourceChannelId = Guid.NewGuid());
            Func<ILocalCredentials, string> create = user => Both<CreateChannelAuthorize>(new CreateChannelAuthArgs { Credentials = user });

            Assert.Equal("E0000024 Information", create(Anonymous));
            // The test user's TRIAL plan is refused with Stop, while the same limit gives Warning
            // for the paid plan.
            Assert.Equal("E0000025 Stop", create(User));
            Assert.Equal(OK, create(paid));
            // One more original brings the count to originals + 1, the threshold, so the next
            // creation is refused.
            TestHost.AddChannel("one more", "Read", "IndexContent");
            Assert.Equal("E0000025 Warning", create(paid));
        }

        [Fact]
        public void MarketplaceAccessNeedsVendorAuthorizationAndAnUnlockedChannel()
        {
            var authorized = ChannelTests.AddSharedChannel("vendor authorized", new[] { "Read" }, "VendorAuthorization");
            var locked = ChannelOf(ChannelTests.AddSharedChannel("vendor locked", new[] { "Read" }, "VendorAuthorization", "IsLocked"));
            // Cancelled before use, so any wait inside the provider ends at once.
            var stopped = new CancellationTokenSource();
            stopped.Cancel();
            // Claims are set but empty, so the channel looks loaded yet grants nothing.
            var stale = new Channel { Id = authorized, Claims = new Claim[0] };
            // InvalidateClaims asks the provider to fetch the channel's claims again instead of
            // trusting those it carries.
            Func<IChannel, bool, CancellationToken, string> access = (channel, invalidate, ct) =>
                Async<AccessMarketplaceChannelAuthorization>(new AccessChannelAuthArgs { Credentials = User, TargetChannel = channel, InvalidateClaims = invalidate }, ct);

            Assert.Equal(OK, access(ChannelOf(authorized), false, CancellationToken.None));
            // The IsLocked flag refuses even though VendorAuthorization is present.
            Assert.Equal("E0000015 error", access(locked, false, CancellationToken.None));
            // A cancelled wait refuses; stale claims are fetched again when the caller asks.
            Assert.Equal("E0000015 error", access(stale, false, stopped.Token));
            Assert.Equal(OK, access(stale, true, CancellationToken.None));
        }
    }
}

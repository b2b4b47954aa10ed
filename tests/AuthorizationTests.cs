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
    /// Job 4: the providers of the authorization service from AddAvail answer from the channel's
    /// and the user's claims with the error codes of their code.
    /// </summary>
    public class AuthorizationTests
    {
        private const string OK = "E0000000";

        private static readonly string[] AllActions = { "Read", "Flag", "Share", "Delete", "RemoveContent", "OpenLocation", "OpenContent", "DefineDownload", "Download" };

        private static ILocalCredentials User
        {
            get
            {
                TestHost.Get<ILoginService>();
                return ApplicationContext.LocalCredentials;
            }
        }

        private static AuthorizationService Service => (AuthorizationService)TestHost.Get<IAuthorizationService>();

        private static IChannel ChannelOf(Guid id) => TestHost.Get<IChannelService>().GetChannelAsync(id).Result;

        /// <summary>
        /// The provider's answer; its synchronous and asynchronous paths must agree.
        /// </summary>
        private static IAuthorizationResult Both<T>(IAuthorizationArgs args) where T : AbstractAuthorizeProvider
        {
            var result = Service.Authorize<T>(args);
            var async = Service.AuthorizeAsync<T>(args).Result;
            Assert.Equal(result.ErrorCode + " " + result.AlertType, async.ErrorCode + " " + async.AlertType);
            return result;
        }

        private static IAuthorizationResult Async<T>(IAuthorizationArgs args, CancellationToken ct = default(CancellationToken)) where T : AbstractAuthorizeProvider
        {
            return Service.AuthorizeAsync<T>(args, ct).Result;
        }

        private static string Outcome(IAuthorizationResult result) => result.ErrorCode + " " + result.AlertType;

        /// <summary>
        /// Signs in at the server as a new user of a new account, whose plan the test sets, with
        /// the given settings true; without an e-mail, as a new anonymous instance.
        /// </summary>
        private static LocalCredentials SignIn(Plan plan, params string[] settings)
        {
            var email = Guid.NewGuid().ToString("N") + "@example.test";
            var account = Guid.NewGuid();
            ServerStore.Change(d =>
            {
                d.Accounts.Add(new AccountRecord { Id = account, Name = "Other account", NamespaceId = Guid.NewGuid() });
                if (plan != null)
                {
                    plan.AccountId = account;
                    d.Plans.Add(plan);
                }
                var user = new UserRecord { Id = Guid.NewGuid(), Email = email, Password = "pw", DisplayName = "Other User", AccountId = account };
                foreach (var setting in settings)
                {
                    user.Settings[setting] = "true";
                }
                d.Users.Add(user);
            });
            return SignIn(new Credentials { email = email, password = "pw" });
        }

        private static LocalCredentials SignIn(Credentials credentials)
        {
            return new LocalCredentials(new AvailClient(null).Login.LoginAsync(new LoginDTO { InstanceId = Guid.NewGuid(), Credentials = credentials }).Result);
        }

        private static EditChannelAuthArgs Edit(IChannel channel, string name = null, string description = null, string location = null)
        {
            return new EditChannelAuthArgs
            {
                Credentials = User,
                TargetChannel = channel,
                NewChannelName = name ?? channel.Name,
                NewChannelDescription = description ?? channel.Description,
                NewChannelDownloadLocation = location ?? channel.DownloadLocation
            };
        }

        [Fact]
        public void ServiceFromAddAvailAnswersWithItsProviders()
        {
            var registered = TestHost.Provider.GetServices<IAuthorizationService>().ToList();
            Assert.Equal(2, registered.Count);
            Assert.Same(registered.Last(), TestHost.Get<IAuthorizationService>());

            var editable = ChannelOf(TestHost.AddChannel("editable", "Read", "Edit"));
            var readOnly = ChannelOf(ChannelTests.AddSharedChannel("read only", new[] { "Read" }));

            Assert.Equal(OK + " none", Outcome(Both<EditChannelAuthorize>(Edit(editable))));
            Assert.Equal("E0000015 Alert", Outcome(Both<EditChannelAuthorize>(Edit(readOnly))));
        }

        [Fact]
        public void ChannelRightsAllowWithTheClaimAndRefuseWithoutLoadingMissingClaims()
        {
            var all = TestHost.AddChannel("all rights", AllActions);
            var readOnly = ChannelOf(ChannelTests.AddSharedChannel("read only", new[] { "Read" }));
            var checks = new (Func<IChannel, IAuthorizationResult> check, string refused)[]
            {
                (c => Both<AddFlagAuthorize>(new FlagAuthArgs { Credentials = User, TargetChannel = c }), "E0000005 error"),
                (c => Both<RemoveFlagAuthorize>(new FlagAuthArgs { Credentials = User, TargetChannel = c }), "E0000010 Sticky"),
                (c => Both<ShareChannelAuthorize>(new ShareChannelAuthArgs { Credentials = User, TargetChannel = c }), "E0000011 Sticky"),
                (c => Both<DeleteChannelAuthorize>(new EditChannelAuthArgs { Credentials = User, TargetChannel = c }), "E0000007 Alert"),
                (c => Both<RemoveContentAuthorization>(new RemoveContentAuthArgs { Credentials = User, TargetChannel = c }), "E0000015 Sticky"),
                (c => Both<OpenLocationAuthorize>(new OpenLocationAuthArgs { Credentials = User, TargetChannel = c }), "E0000016 Stop"),
                (c => Both<OpenContentAuthorize>(new OpenContentAuthArgs { Credentials = User, TargetChannel = c }), "E0000009 Stop"),
                (c => Both<DefineDownloadLocationAuthorize>(new DefineDownloadLocationAuthArgs { Credentials = User, TargetChannel = c }), "E0000012 Alert"),
                (c => Both<DownloadContentAuthorize>(new DownloadContentAuthArgs { Credentials = User, SourceChannels = new[] { c } }), "E0000008 Alert")
            };

            Assert.Equal(checks.Select(c => OK + " none"), checks.Select(c => Outcome(c.check(ChannelOf(all)))));
            Assert.Equal(checks.Select(c => c.refused), checks.Select(c => Outcome(c.check(readOnly))));
            // A channel whose claims were never loaded gets them from the server first.
            Assert.Equal(checks.Select(c => OK + " none"), checks.Select(c => Outcome(c.check(new Channel { Id = all }))));

            var bare = new Channel { Id = all };
            Assert.True(Both<LoadClaimsAuthorization>(new ChannelAuthorizationArgs { Credentials = User, TargetChannel = bare }).Result);
            Assert.True(bare.GetObject<bool>("Channel.{0}.Download"));
        }

        [Fact]
        public void LockedChannelRefusesOpeningContentAsWorkflow()
        {
            var locked = ChannelOf(ChannelTests.AddSharedChannel("locked", new[] { "Read", "OpenContent" }, "IsLocked"));

            Assert.Equal("E0000009 Workflow", Outcome(Both<OpenContentAuthorize>(new OpenContentAuthArgs { Credentials = User, TargetChannel = locked })));
        }

        [Fact]
        public void DownloadIsAllowedWhenAnySourceChannelGrantsIt()
        {
            var readOnly = ChannelOf(ChannelTests.AddSharedChannel("read only", new[] { "Read" }));
            var downloadable = ChannelOf(TestHost.AddChannel("downloadable", "Read", "Download"));

            Assert.Equal(OK, Both<DownloadContentAuthorize>(new DownloadContentAuthArgs { Credentials = User, SourceChannels = new[] { readOnly, downloadable } }).ErrorCode);
            Assert.Equal("E0000008", Both<DownloadContentAuthorize>(new DownloadContentAuthArgs { Credentials = User, SourceChannels = new IChannel[0] }).ErrorCode);
        }

        [Fact]
        public void EditChannelRefusesTheFirstChangedFieldWithoutItsRight()
        {
            var editOnly = ChannelOf(TestHost.AddChannel("edit only", "Edit"));
            var nameOnly = ChannelOf(TestHost.AddChannel("edit name", "Edit", "EditName"));
            var every = ChannelOf(TestHost.AddChannel("edit all", "Edit", "EditName", "EditDescription", "DefineDownload"));

            Assert.Equal("E0000014 Alert", Outcome(Both<EditChannelAuthorize>(Edit(editOnly, name: "renamed"))));
            Assert.Equal("E0000013 Alert", Outcome(Both<EditChannelAuthorize>(Edit(editOnly, description: "about"))));
            Assert.Equal("E0000012 Alert", Outcome(Both<EditChannelAuthorize>(Edit(editOnly, location: TestHost.Root))));
            Assert.Equal("E0000013 Alert", Outcome(Both<EditChannelAuthorize>(Edit(nameOnly, "renamed", "about"))));
            Assert.Equal(OK, Both<EditChannelAuthorize>(Edit(every, "renamed", "about", TestHost.Root)).ErrorCode);
        }

        [Fact]
        public void DownloadLocationWithoutChannelFollowsTheUsersPlanClaim()
        {
            var allowed = SignIn(null, "DefineDownload");

            Assert.Equal("E0000006 Alert", Outcome(Both<DefineDownloadLocationAuthorize>(new DefineDownloadLocationAuthArgs { Credentials = User })));
            Assert.Equal(OK, Both<DefineDownloadLocationAuthorize>(new DefineDownloadLocationAuthArgs { Credentials = allowed }).ErrorCode);
        }

        [Fact]
        public void UnpaidPlanCannotUseTheApplication()
        {
            var paid = SignIn(new Plan { Status = "GOOD", IsLicensed = true });

            Assert.Equal("TRIAL", User.GetObject<string>("PlanStatus"));
            Assert.Equal("E0000022 Modal", Outcome(Both<UseApplicationAuthorization>(new TagEditorAuthArgs { Credentials = User })));
            Assert.Equal(OK, Both<UseApplicationAuthorization>(new TagEditorAuthArgs { Credentials = paid }).ErrorCode);
        }

        [Fact]
        public void UserClaimProvidersFollowTheUsersSettingsLicenceAndSignIn()
        {
            var paid = SignIn(new Plan { Status = "GOOD", IsLicensed = true }, "PublishMode", "Content.Resync");
            var anonymous = SignIn((Credentials)null);
            var channel = ChannelOf(TestHost.AddChannel("consumed", "Read"));
            var globalId = ChannelTests.AddSharedChannel("global", null);
            ServerStore.Change(d => d.Channels.First(c => c.Id == globalId).IsGlobal = true);
            var global = ChannelOf(globalId);

            Assert.Equal("E0000015 Sticky", Outcome(Both<PublisherAuthorize>(new TagEditorAuthArgs { Credentials = User })));
            Assert.Equal(OK, Both<PublisherAuthorize>(new TagEditorAuthArgs { Credentials = paid }).ErrorCode);
            Assert.Equal("E0000020 Sticky", Outcome(Both<ResyncContentAuthorization>(new TagEditorAuthArgs { Credentials = User })));
            Assert.Equal(OK, Both<ResyncContentAuthorization>(new TagEditorAuthArgs { Credentials = paid }).ErrorCode);
            Assert.Equal(OK, Both<TagEditorAuthorize>(new TagEditorAuthArgs { Credentials = User }).ErrorCode);
            Assert.Equal("E0000021 Toast", Outcome(Both<TagEditorAuthorize>(new TagEditorAuthArgs { Credentials = anonymous })));
            Assert.Equal("E0000023 warning", Outcome(Both<ConsumeChannelAuthorize>(new ChannelAuthorizationArgs { Credentials = User, TargetChannel = channel })));
            Assert.Equal(OK, Both<ConsumeChannelAuthorize>(new ChannelAuthorizationArgs { Credentials = User, TargetChannel = global }).ErrorCode);
            Assert.Equal(OK, Both<ConsumeChannelAuthorize>(new ChannelAuthorizationArgs { Credentials = paid, TargetChannel = channel }).ErrorCode);
        }

        [Fact]
        public void IndexContentRefusesAnonymousUsersThenChannelsWithoutTheRight()
        {
            var anonymous = SignIn((Credentials)null);
            var writable = ChannelOf(TestHost.AddChannel("writable", "Read", "IndexContent"));
            var readOnly = ChannelOf(ChannelTests.AddSharedChannel("read only", new[] { "Read" }));

            Assert.Equal(OK, Async<IndexContentAuthorization>(new IndexContentAuthArgs { Credentials = User, TargetChannel = writable, ContentCount = 1 }).ErrorCode);
            Assert.Equal("E0000018 none", Outcome(Async<IndexContentAuthorization>(new IndexContentAuthArgs { Credentials = anonymous, TargetChannel = writable, ContentCount = 1 })));
            Assert.Equal("E0000015 Alert", Outcome(Async<IndexContentAuthorization>(new IndexContentAuthArgs { Credentials = User, TargetChannel = readOnly, ContentCount = 1 })));
        }

        [Fact]
        public void IndexContentLimitCountsChannelContentPlusIncomingAgainstThePlan()
        {
            var paid = SignIn(new Plan { Status = "GOOD", IsLicensed = true, ContentThreshold = 10 });
            var channel = ChannelOf(TestHost.AddChannel("limited", "Read", "IndexContent"));
            TestHost.AddContent("one", TestHost.PathOf("limit", "1.rvt"), channel.Id);
            TestHost.AddContent("two", TestHost.PathOf("limit", "2.rvt"), channel.Id);
            Func<ILocalCredentials, int, string> index = (user, count) =>
                Outcome(Async<IndexContentAuthorization>(new IndexContentAuthArgs { Credentials = user, TargetChannel = channel, ContentCount = count }));

            Assert.Equal(OK + " none", index(User, 98));
            Assert.Equal("E0000019 Stop", index(User, 99));
            Assert.Equal(OK + " none", index(paid, 8));
            Assert.Equal("E0000019 Warning", index(paid, 9));
        }

        [Fact]
        public void IndexContentRefusesContentThatMayNotBeCopied()
        {
            var target = ChannelOf(TestHost.AddChannel("target", "Read", "IndexContent"));
            var copyable = ChannelOf(TestHost.AddChannel("copyable", "Read", "Copy"));
            var readOnly = ChannelOf(ChannelTests.AddSharedChannel("read only", new[] { "Read" }));
            var contentService = TestHost.Get<IContentService>();
            var mayCopy = contentService.GetAsync(TestHost.AddContent("may copy", TestHost.PathOf("copy", "a.rvt"), copyable.Id)).Result;
            var mayNotCopy = contentService.GetAsync(TestHost.AddContent("may not copy", TestHost.PathOf("copy", "b.rvt"), readOnly.Id)).Result;

            Assert.Equal(OK, Async<IndexContentAuthorization>(new IndexContentAuthArgs { Credentials = User, TargetChannel = target, ContentCount = 1, Content = new[] { mayCopy } }).ErrorCode);
            Assert.Equal("E0000028 Workflow", Outcome(Async<IndexContentAuthorization>(new IndexContentAuthArgs { Credentials = User, TargetChannel = target, ContentCount = 2, Content = new[] { mayCopy, mayNotCopy } })));
        }

        [Fact]
        public void CreateChannelCountsOriginalWritableChannelsAgainstThePlan()
        {
            TestHost.AddChannel("original", "Read", "IndexContent");
            var originals = TestHost.Get<IChannelService>().GetAllWriteAsync().Result.Count(c => c.SourceChannelId == Guid.Empty || c.SourceChannelId == c.Id);
            var paid = SignIn(new Plan { Status = "GOOD", IsLicensed = true, ChannelThreshold = originals + 1 });
            var copy = TestHost.AddChannel("copy", "Read", "IndexContent");
            ServerStore.Change(d => d.Channels.First(c => c.Id == copy).SourceChannelId = Guid.NewGuid());

            Assert.Equal("E0000024 Information", Outcome(Both<CreateChannelAuthorize>(new CreateChannelAuthArgs { Credentials = SignIn((Credentials)null) })));
            Assert.Equal("E0000025 Stop", Outcome(Both<CreateChannelAuthorize>(new CreateChannelAuthArgs { Credentials = User })));
            Assert.Equal(OK, Both<CreateChannelAuthorize>(new CreateChannelAuthArgs { Credentials = paid }).ErrorCode);
            TestHost.AddChannel("one more", "Read", "IndexContent");
            Assert.Equal("E0000025 Warning", Outcome(Both<CreateChannelAuthorize>(new CreateChannelAuthArgs { Credentials = paid })));
        }

        [Fact]
        public void MarketplaceAccessNeedsVendorAuthorizationAndAnUnlockedChannel()
        {
            var authorized = ChannelTests.AddSharedChannel("vendor authorized", new[] { "Read" }, "VendorAuthorization");
            var locked = ChannelOf(ChannelTests.AddSharedChannel("vendor locked", new[] { "Read" }, "VendorAuthorization", "IsLocked"));
            var stopped = new CancellationTokenSource();
            stopped.Cancel();
            Func<IChannel, bool, CancellationToken, string> access = (channel, invalidate, ct) =>
                Outcome(Async<AccessMarketplaceChannelAuthorization>(new AccessChannelAuthArgs { Credentials = User, TargetChannel = channel, InvalidateClaims = invalidate }, ct));

            Assert.Equal(OK + " none", access(ChannelOf(authorized), false, CancellationToken.None));
            Assert.Equal(OK, Service.Authorize<AccessMarketplaceChannelAuthorization>(new AccessChannelAuthArgs { Credentials = User, TargetChannel = ChannelOf(authorized) }).ErrorCode);
            Assert.Equal("E0000015 error", access(locked, false, CancellationToken.None));
            // A cancelled wait refuses; stale claims are fetched again when the caller asks.
            Assert.Equal("E0000015 error", access(new Channel { Id = authorized, Claims = new Claim[0] }, false, stopped.Token));
            Assert.Equal(OK + " none", access(new Channel { Id = authorized, Claims = new Claim[0] }, true, CancellationToken.None));
        }
    }
}

// Stand-in for the content server's client library (Avail.WebAPI.SDK): the client and its
// sub-clients, answering from the process-wide store of the server stand-in (ServerStore)
// instead of over HTTP.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Exceptions;
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Server;

namespace Avail.WebAPI.SDK.Clients
{
    /// <summary>
    /// Client of the content server for one caller: the identity's "AccessToken" claim names the
    /// user (login calls need none). An unknown or expired token gives
    /// <see cref="UnauthorizedException"/>; with <paramref name="refreshExpiredToken"/> an expired
    /// token is first renewed through the login service's RefreshLoginAsync.
    /// </summary>
    public class AvailClient
    {
        private readonly ILoginService mLoginService;
        private readonly bool mRefreshExpiredToken;
        private ClaimsIdentity mIdentity;

        public AvailClient(ILoginService loginService, ClaimsIdentity identity = null, bool refreshExpiredToken = true)
        {
            mLoginService = loginService;
            mIdentity = identity;
            mRefreshExpiredToken = refreshExpiredToken;

            Login = new LoginClient(this);
            Applications = new ApplicationsClient(this);
            Plans = new PlansClient(this);
            ApplicationConfiguration = new ApplicationConfigurationClient(this);
            ChannelGroups = new ChannelGroupsClient(this);
            Content = new ContentClient(this);
            Connectors = new ConnectorsClient(this);
            RelatedContent = new RelatedContentClient(this);
            DynamicPaths = new DynamicPathsClient(this);
            KeyCards = new KeyCardsClient(this);
            Links = new LinksClient(this);
            Channels = new ChannelsClient(this);
            RecentSearches = new RecentSearchesClient(this);
            Synchronizations = new SynchronizationClient(this);
        }

        public LoginClient Login { get; }

        public ApplicationsClient Applications { get; }

        public PlansClient Plans { get; }

        public ApplicationConfigurationClient ApplicationConfiguration { get; }

        public ChannelGroupsClient ChannelGroups { get; }

        public ContentClient Content { get; }

        public ConnectorsClient Connectors { get; }

        public RelatedContentClient RelatedContent { get; }

        public DynamicPathsClient DynamicPaths { get; }

        public KeyCardsClient KeyCards { get; }

        public LinksClient Links { get; }

        public ChannelsClient Channels { get; }

        public RecentSearchesClient RecentSearches { get; }

        public SynchronizationClient Synchronizations { get; }

        /// <summary>
        /// The id of the user whose access token the identity carries.
        /// </summary>
        internal async Task<Guid> GetCallerIdAsync()
        {
            var token = mIdentity?.FindFirst("AccessToken")?.Value;
            if (string.IsNullOrEmpty(token))
            {
                throw new UnauthorizedException("Not signed in: the call carries no access token.");
            }

            var session = FindSession(token);
            if (session != null && session.Expiry <= DateTime.UtcNow && mRefreshExpiredToken && mLoginService != null)
            {
                var renewed = await mLoginService.RefreshLoginAsync().ConfigureAwait(false);
                var renewedSession = string.IsNullOrEmpty(renewed) ? null : FindSession(renewed);
                if (renewedSession != null && renewedSession.UserId == session.UserId)
                {
                    mIdentity = new ClaimsIdentity(
                        mIdentity.Claims.Where(c => c.Type != "AccessToken").Concat(new[] { new Claim("AccessToken", renewed) }),
                        mIdentity.AuthenticationType);
                    session = renewedSession;
                }
            }

            if (session == null)
            {
                throw new UnauthorizedException("The access token is not valid.");
            }

            if (session.Expiry <= DateTime.UtcNow)
            {
                throw new UnauthorizedException("The access token has expired.");
            }

            return session.UserId;
        }

        private static TokenRecord FindSession(string accessToken)
        {
            return ServerStore.Read(d => d.Tokens
                .Where(t => t.AccessToken == accessToken)
                .Select(t => new TokenRecord { UserId = t.UserId, Expiry = t.Expiry })
                .FirstOrDefault());
        }
    }

    /// <summary>
    /// Base of the sub-clients: checks that the server serves the call (else 405), finds the
    /// caller, and runs the call on the store.
    /// </summary>
    public abstract class ClientBase
    {
        private readonly AvailClient mClient;
        private readonly string mName;

        internal ClientBase(AvailClient client, string name)
        {
            mClient = client;
            mName = name;
        }

        protected async Task<T> ReadAsync<T>(Func<ServerData, UserRecord, T> read, CancellationToken ct = default(CancellationToken),
            [CallerMemberName] string call = null)
        {
            var userId = await BeginCallAsync(call, ct).ConfigureAwait(false);
            return ServerStore.Read(d => read(d, Caller(d, userId)));
        }

        protected async Task<T> ChangeAsync<T>(Func<ServerData, UserRecord, T> change, CancellationToken ct = default(CancellationToken),
            [CallerMemberName] string call = null)
        {
            var userId = await BeginCallAsync(call, ct).ConfigureAwait(false);
            return ServerStore.Change(d => change(d, Caller(d, userId)));
        }

        protected async Task ChangeAsync(Action<ServerData, UserRecord> change, CancellationToken ct = default(CancellationToken),
            [CallerMemberName] string call = null)
        {
            var userId = await BeginCallAsync(call, ct).ConfigureAwait(false);
            ServerStore.Change(d => change(d, Caller(d, userId)));
        }

        /// <summary>
        /// 405 when the store's data lists the call as one the server does not serve.
        /// </summary>
        protected void CheckServed(string call)
        {
            var served = ServerStore.Read(d => !d.UnsupportedCalls.Any(u =>
                string.Equals(u, mName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(u, mName + "." + call, StringComparison.OrdinalIgnoreCase)));
            if (!served)
            {
                throw ServerErrors.MethodNotAllowed(mName + "." + call);
            }
        }

        private async Task<Guid> BeginCallAsync(string call, CancellationToken ct)
        {
            CheckServed(call);
            ct.ThrowIfCancellationRequested();
            return await mClient.GetCallerIdAsync().ConfigureAwait(false);
        }

        private static UserRecord Caller(ServerData data, Guid userId)
        {
            var user = data.Users.FirstOrDefault(u => u.Id == userId);
            if (user == null)
            {
                throw new UnauthorizedException("The signed-in user no longer exists.");
            }

            return user;
        }
    }
}

/*
 * Base class for authorization providers: subclasses implement Authorize and AuthorizeAsync and
 * share the login service passed to the constructor. CheckClaims and CheckClaimsAsync refresh a
 * channel's claims through an AvailClient built from that service and the caller's claims
 * identity. The refresh happens when the channel has no claims identity yet, or when
 * ShouldForceCheck, which subclasses may override, returns true. An AvailWebException during the
 * refresh is swallowed, so the caller goes on to evaluate whatever claims the channel already had.
 */
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Clients;
using Avail.WebAPI.SDK.Exceptions;
using Hydrogen.Net.Core;
using Hydrogen.Net.Core.Authorization;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace Hydrogen.Net.Services.Authorizations
{
    public abstract class AbstractAuthorizeProvider
    {
        protected const bool NOT_AUTHORIZED = false;
        protected const bool AUTHORIZED = true;

        /// <summary>
        /// Stays null when the parameterless constructor is used.
        /// </summary>
        private ILoginService mAuthenticationService;

        public abstract IAuthorizationResult Authorize(IAuthorizationArgs args);
        public abstract Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct);

        protected ILoginService AuthenticationService
        {
            get
            {
                return mAuthenticationService;
            }
        }

        /// <summary>
        /// Leaves AuthenticationService null; this fits providers that never call CheckClaims.
        /// </summary>
        public AbstractAuthorizeProvider()
        {
        }

        public AbstractAuthorizeProvider(ILoginService authenticationService)
        {
            mAuthenticationService = authenticationService;
        }

        protected virtual void CheckClaims(ChannelAuthorizationArgs args)
        {
            CheckClaims(args.Credentials, args.TargetChannel);
        }

        protected virtual void CheckClaims(ILocalCredentials credentials, IChannel channel)
        {
            // Without a forced check, a channel whose claims identity is already set keeps its
            // cached claims and no request is made.
            if (!channel.IsClaimsIdentitySet || ShouldForceCheck())
            {
                // On AvailWebException, channel.Claims is left as it was, possibly empty, and the
                // caller's checks run against it.
                try
                {
                    AvailClient availClient = new AvailClient(AuthenticationService, credentials.ClaimsIdentity, false);
                    channel.Claims = availClient.Channels.GetClaims(channel).Claims;
                }
                catch (AvailWebException)
                {
                    // do nothing
                }
            }
        }

        protected virtual async Task CheckClaimsAsync(ChannelAuthorizationArgs args)
        {
            await CheckClaimsAsync(args.Credentials, args.TargetChannel);
        }

        protected virtual async Task CheckClaimsAsync(ILocalCredentials credentials, IChannel channel)
        {
            if (!channel.IsClaimsIdentitySet || ShouldForceCheck())
            {
                try
                {
                    AvailClient availClient = new AvailClient(AuthenticationService, credentials.ClaimsIdentity, false);
                    channel.Claims = (await availClient.Channels.GetClaimsAsync(channel)).Claims;
                }
                catch (AvailWebException)
                {
                    // do nothing
                }
            }
        }

        /// <summary>
        /// The default of false means claims are fetched only while the channel has no claims
        /// identity.
        /// </summary>
        protected virtual bool ShouldForceCheck()
        {
            return false;
        }
    }
}

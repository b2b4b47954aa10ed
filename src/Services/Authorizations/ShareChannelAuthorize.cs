/*
 * Decides whether a channel may be shared. The arguments are cast with as to ShareChannelAuthArgs
 * and passed through the base claim check, either called directly or awaited. The target channel's
 * Share permission then picks either the default result or a sticky E0000011 alert.
 */
using AVAIL.Infrastructure.Interfaces;
using System.Threading;
using System.Threading.Tasks;
using Hydrogen.Net.Core.Authorization;

namespace Hydrogen.Net.Services.Authorizations
{
    internal class ShareChannelAuthorize : AbstractAuthorizeProvider
    {
        /// <summary>
        /// The login service goes to the base provider, which supplies the claim checks.
        /// </summary>
        public ShareChannelAuthorize(ILoginService authenticationService) : base(authenticationService)
        {
        }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            ShareChannelAuthArgs shareChannelAuthArgs = args as ShareChannelAuthArgs;
            CheckClaims(shareChannelAuthArgs);
            return IsAuthorized(shareChannelAuthArgs);
        }

        public override async Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, 
            CancellationToken ct)
        {
            ShareChannelAuthArgs shareChannelAuthArgs = args as ShareChannelAuthArgs;
            await CheckClaimsAsync(shareChannelAuthArgs);
            return IsAuthorized(shareChannelAuthArgs);
        }

        private IAuthorizationResult IsAuthorized(ShareChannelAuthArgs args)
        {
            IAuthorizationResult auth = new AuthorizationResult();

            // The permission is read from the target channel, not from the user's credentials as
            // in the resync check.
            if (!args.TargetChannel.GetObject<bool>("Channel.{0}.Share"))
                auth = new AuthorizationResult("E0000011") { AlertType = AlertTypes.Sticky };

            return auth;
        }
    }
}

/*
 * Checks whether the user may remove a flag in a channel. The arguments go through the base claim
 * check, and then the target channel's Flag permission decides between the default result and a
 * sticky E0000010 alert. The login service is handed to the base class.
 */
using AVAIL.Infrastructure.Interfaces;
using System.Threading;
using System.Threading.Tasks;
using Hydrogen.Net.Core.Authorization;

namespace Hydrogen.Net.Services.Authorizations
{
    public class RemoveFlagAuthorize : AbstractAuthorizeProvider, IAuthorizeProvider
    {
        public RemoveFlagAuthorize(ILoginService authenticationService) : base(authenticationService)
        {
        }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            // The as-cast gives null instead of throwing when args is not FlagAuthArgs.
            FlagAuthArgs flagContentAuthArgs = args as FlagAuthArgs;
            CheckClaims(flagContentAuthArgs);
            return IsAuthorized(flagContentAuthArgs);
        }

        public override async Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct)
        {
            FlagAuthArgs flagContentAuthArgs = args as FlagAuthArgs;
            await CheckClaimsAsync(flagContentAuthArgs);
            return IsAuthorized(flagContentAuthArgs);
        }
        private IAuthorizationResult IsAuthorized(FlagAuthArgs args)
        {
            IAuthorizationResult auth = new AuthorizationResult();
            // When GetObject returns false, the default result is replaced by the sticky E0000010
            // alert.
            if (!args.TargetChannel.GetObject<bool>("Channel.{0}.Flag"))
                auth = new AuthorizationResult("E0000010"){AlertType = AlertTypes.Sticky};

            return auth;
        }
    }
}

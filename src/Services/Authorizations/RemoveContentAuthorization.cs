/*
 * Decides whether content may be removed from a channel. Both entry points cast the arguments to
 * RemoveContentAuthArgs and run the base claim check. They then read the target channel's
 * RemoveContent flag and return either the default result or a sticky E0000015 alert.
 */
using AVAIL.Infrastructure.Interfaces;
using System.Threading;
using System.Threading.Tasks;
using Hydrogen.Net.Core.Authorization;

namespace Hydrogen.Net.Services.Authorizations
{
    public class RemoveContentAuthorization : AbstractAuthorizeProvider, IAuthorizeProvider
    {
        private string mMessage = string.Empty;

        public RemoveContentAuthorization() { }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            // A direct cast, so arguments of another type throw InvalidCastException before any
            // check runs.
            RemoveContentAuthArgs contextArgs = (RemoveContentAuthArgs) args;
            CheckClaims(contextArgs);
            return CanRemoveContent(contextArgs);
        }

        public override async Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args,
            CancellationToken ct)
        {
            RemoveContentAuthArgs contextArgs = (RemoveContentAuthArgs) args;
            // Claims are checked before the channel flag is read, the same order as the
            // synchronous path.
            await CheckClaimsAsync(contextArgs);
            return CanRemoveContent(contextArgs);
        }

        private IAuthorizationResult CanRemoveContent(RemoveContentAuthArgs args)
        {
            IAuthorizationResult auth = new AuthorizationResult();

            if (!args.TargetChannel.GetObject<bool>("Channel.{0}.RemoveContent"))
                auth = new AuthorizationResult("E0000015") {AlertType = AlertTypes.Sticky};
            return auth;
        }
    }
}

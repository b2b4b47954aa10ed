/*
 * Allows opening content in a channel once claims are checked. It refuses when the channel is
 * locked or lacks OpenContent.
 */
using Hydrogen.Net.Core.Authorization;
using System;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Extensions;

namespace Hydrogen.Net.Services.Authorizations
{
    public class OpenContentAuthorize : AbstractAuthorizeProvider
    {
        public OpenContentAuthorize(ILoginService authenticationService) : base(authenticationService)
        {
        }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            // Direct cast, so arguments of another type throw InvalidCastException.
            OpenContentAuthArgs context = ((OpenContentAuthArgs) args);

            this.CheckClaims(context);

            return this.IsAuthorized(context);
        }

        public override async Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct = new CancellationToken())
        {
            OpenContentAuthArgs contextArgs = ((OpenContentAuthArgs) args);
            await CheckClaimsAsync(contextArgs);
            return this.IsAuthorized(contextArgs);
        }

        private IAuthorizationResult IsAuthorized(OpenContentAuthArgs args)
        {
            var ret = new AuthorizationResult();

            // The lock is tested first, so a locked channel gets E0000009 as Workflow even if
            // OpenContent is also false. An unlocked channel without OpenContent gets the same
            // code as a Stop, so only AlertType tells the two refusals apart.
            if (args.TargetChannel.GetObject<bool>("Channel.{0}.IsLocked"))
            {
                return new AuthorizationResult("E0000009")
                {
                    AlertType = AlertTypes.Workflow
                };
            }

            if (!args.TargetChannel.GetObject<bool>("Channel.{0}.OpenContent"))
            {
                return new AuthorizationResult("E0000009")
                {
                    AlertType = AlertTypes.Stop
                };
            }

            return ret;
        }
    }
}

/*
 * Allows opening a channel's location only when the target channel grants OpenLocation. Both entry
 * points check claims first, and a refusal returns E0000016 as a Stop.
 */
using Hydrogen.Net.Core.Authorization;
using System;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Extensions;

namespace Hydrogen.Net.Services.Authorizations
{
    public class OpenLocationAuthorize : AbstractAuthorizeProvider
    {
        public OpenLocationAuthorize(ILoginService authenticationService) : base(authenticationService)
        {
        }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            OpenLocationAuthArgs context = ((OpenLocationAuthArgs) args);

            this.CheckClaims(context);

            return this.IsAuthorized(context);
        }

        /// <summary>
        /// Only the claim check is awaited, and the cancellation token is not used; the decision
        /// comes from the shared synchronous IsAuthorized.
        /// </summary>
        public override async Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct = new CancellationToken())
        {
            OpenLocationAuthArgs contextArgs = ((OpenLocationAuthArgs) args);
            await CheckClaimsAsync(contextArgs);
            return this.IsAuthorized(contextArgs);
        }

        private IAuthorizationResult IsAuthorized(OpenLocationAuthArgs args)
        {
            var ret = new AuthorizationResult();
            if (!args.TargetChannel.GetObject<bool>("Channel.{0}.OpenLocation"))
            {
                ret = new AuthorizationResult("E0000016")
                {
                    AlertType = AlertTypes.Stop
                };
            }

            return ret;
        }
    }
}

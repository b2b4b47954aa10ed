/*
 * Allows deleting a channel only when the target channel's Delete value is true. Claims are
 * checked first on the edit-style arguments, and a refusal returns E0000007 as an Alert.
 */
using Hydrogen.Net.Core.Authorization;
using System;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Extensions;

namespace Hydrogen.Net.Services.Authorizations
{
    public class DeleteChannelAuthorize : AbstractAuthorizeProvider
    {
        public DeleteChannelAuthorize(ILoginService authenticationService) : base(authenticationService)
        {
        }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            // The as-cast yields null for any other argument type, and that null is passed on
            // unchanged.
            EditChannelAuthArgs context = args as EditChannelAuthArgs;
            CheckClaims(context);
            return Authorize(context);
        }

        public override async Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct = new CancellationToken())
        {
            EditChannelAuthArgs channelEditAuthArgs = args as EditChannelAuthArgs;
            // Only the claim check is awaited; the decision itself comes from the shared
            // synchronous overload.
            await CheckClaimsAsync(channelEditAuthArgs);
            return Authorize(channelEditAuthArgs);
        }

        private IAuthorizationResult Authorize(EditChannelAuthArgs args)
        {
            var ret = new AuthorizationResult();

            if (!args.TargetChannel.GetObject<bool>("Channel.{0}.Delete"))
            {
                ret = new AuthorizationResult("E0000007")
                {
                    AlertType = AlertTypes.Alert
                };
            }

            return ret;
        }
    }
}

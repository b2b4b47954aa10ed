/*
 * Allows consuming a channel when the caller is licensed or the channel is global; otherwise it
 * returns code E0000023 with a warning alert. No claims are fetched, so the base service is not
 * needed, and the async method wraps the synchronous result in a completed task.
 */
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Authorizations
{
    public partial class ConsumeChannelAuthorize : AbstractAuthorizeProvider
    {
        public ConsumeChannelAuthorize()
        {
        }

        public override Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct)
        {
            return Task.FromResult(Authorize(args));
        }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            // A direct cast, so any other argument type throws InvalidCastException here.
            var channelArgs = (Hydrogen.Net.Core.Authorization.ChannelAuthorizationArgs)args;
            return Authorize(channelArgs.Credentials, channelArgs.TargetChannel);
        }

        private IAuthorizationResult Authorize(ILocalCredentials appContext, IChannel channel)
        {
            IAuthorizationResult result = new AuthorizationResult();
            // For example, an unlicensed caller on a global channel is allowed, while an
            // unlicensed caller on a non-global channel gets E0000023.
            if (!(appContext.IsLicensed || channel.IsGlobal))
            {
                result = new AuthorizationResult("E0000023")
                {
                    AlertType = AlertTypes.warning,
                };
            }

            return result;
        }
    }
}

/*
 * Allows downloading content when at least one of the source channels grants Download. Channels
 * are walked in order, and claims are checked for each one just before its flag is read. The first
 * channel that grants the right ends the walk with a default result. If none grants it, including
 * when SourceChannels is empty, the result is E0000008 as an Alert. The sync and async paths
 * differ only in awaiting the claim check.
 */
using Hydrogen.Net.Core.Authorization;
using System;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Extensions;

namespace Hydrogen.Net.Services.Authorizations
{
    internal class DownloadContentAuthorize : AbstractAuthorizeProvider
    {
        public DownloadContentAuthorize(ILoginService authenticationService) : base(authenticationService)
        {
        }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            DownloadContentAuthArgs context = args as DownloadContentAuthArgs;
            return Authorize(context);
        }

        public override Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct = new CancellationToken())
        {
            DownloadContentAuthArgs context = args as DownloadContentAuthArgs;
            // The token reaches the private overload, where the loop does not consult it.
            return AuthorizeAsync(context, ct);
        }

        private IAuthorizationResult Authorize(DownloadContentAuthArgs args)
        {
            foreach (var channel in args.SourceChannels)
            {
                // Claims are checked per channel inside the loop, so channels after the first
                // granting one are never checked.
                CheckClaims(args.Credentials, channel);
                if (channel.GetObject<bool>("Channel.{0}.Download"))
                {
                    return new AuthorizationResult();
                }
            }

            return new AuthorizationResult("E0000008")
            {
                AlertType = AlertTypes.Alert
            };
        }

        private async Task<IAuthorizationResult> AuthorizeAsync(DownloadContentAuthArgs args, CancellationToken ct = new CancellationToken())
        {
            foreach (var channel in args.SourceChannels)
            {
                await CheckClaimsAsync(args.Credentials, channel);
                if (channel.GetObject<bool>("Channel.{0}.Download"))
                {
                    return new AuthorizationResult();
                }
            }

            return new AuthorizationResult("E0000008")
            {
                AlertType = AlertTypes.Alert
            };
        }
    }
}

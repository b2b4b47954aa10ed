/*
 * Permits adding a flag only when the target channel's Channel.{0}.Flag value reads true;
 * otherwise it returns code E0000005 with an error alert. Before checking, the channel's claims
 * are refreshed through the base CheckClaims logic.
 */
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Authorization;
using System.Threading;
using System.Threading.Tasks;

namespace Hydrogen.Net.Services.Authorizations
{
    public class AddFlagAuthorize : AbstractAuthorizeProvider
    {
        public AddFlagAuthorize(ILoginService authenticationService) : base(authenticationService)
        {
        }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            // The as cast yields null for other argument types, and CheckClaims would then fail
            // reading its properties.
            FlagAuthArgs flagAuthArgs = args as FlagAuthArgs;
            // The private Authorize calls CheckClaims again. Because ShouldForceCheck stays false
            // here, the second call fetches only if the first left the claims identity unset.
            CheckClaims(flagAuthArgs);

            return Authorize(flagAuthArgs);
        }

        public override async Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct)
        {
            FlagAuthArgs flagContentAuthArgs = args as FlagAuthArgs;
            // The private Authorize then runs the synchronous CheckClaims, which blocks on a
            // second fetch if the claims identity is still unset.
            await CheckClaimsAsync(flagContentAuthArgs);
            return Authorize(flagContentAuthArgs);
        }

        private IAuthorizationResult Authorize(FlagAuthArgs args)
        {
            IAuthorizationResult result = new AuthorizationResult();
            CheckClaims(args);
            if (!args.TargetChannel.GetObject<bool>("Channel.{0}.Flag"))
            {
                result = new AuthorizationResult("E0000005")
                {
                    AlertType = AlertTypes.error,
                };
            }

            return result;
        }
    }
}

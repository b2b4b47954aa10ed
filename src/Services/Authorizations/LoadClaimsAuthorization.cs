/*
 * Runs the base claim check on ChannelAuthorizationArgs and returns a new default
 * AuthorizationResult on every call. Its whole effect is whatever CheckClaims does.
 */
using Hydrogen.Net.Core.Authorization;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Authorizations
{
    public class LoadClaimsAuthorization : AbstractAuthorizeProvider
    {
        public LoadClaimsAuthorization(ILoginService authenticationService) : base(authenticationService)
        {
        }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            AuthorizationResult result = new AuthorizationResult();
            // Direct cast, so arguments of another type throw InvalidCastException before any
            // claims are checked.
            CheckClaims((ChannelAuthorizationArgs) args);
            return result;
        }

        public async override Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct = default(CancellationToken))
        {
            AuthorizationResult result = new AuthorizationResult();
            await CheckClaimsAsync((ChannelAuthorizationArgs) args);
            return result;
        }
    }
}

/*
 * Grants a content resync only when the Content.Resync flag in the credentials is true, and
 * otherwise returns a sticky E0000020 alert. The async form only wraps the synchronous result.
 */
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Authorizations
{
    public class ResyncContentAuthorization : AbstractAuthorizeProvider
    {
        public ResyncContentAuthorization() { }
        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            // This code-less result is returned when the flag holds and is replaced only when it
            // fails.
            IAuthorizationResult auth = new AuthorizationResult();
            if (!args.Credentials.GetObject<bool>("Content.Resync"))
                auth = new AuthorizationResult("E0000020") { AlertType = AlertTypes.Sticky };

            return auth;
        }

        public override Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct)
        {
            return Task.FromResult(Authorize(args));
        }
    }
}

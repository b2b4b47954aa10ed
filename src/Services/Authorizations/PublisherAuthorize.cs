/*
 * Allows publishing only when the PublishMode flag in the credentials is true, and otherwise
 * returns a sticky E0000015 alert. It reads the credentials directly, with no claim check first.
 */
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Authorizations
{
    internal class PublisherAuthorize : AbstractAuthorizeProvider
    {
        public PublisherAuthorize() { }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            IAuthorizationResult auth = new AuthorizationResult();
            if (!args.Credentials.GetObject<bool>("PublishMode"))
                auth = new AuthorizationResult("E0000015") { AlertType = AlertTypes.Sticky };
            return auth;
        }

        public override Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct)
        {
            // Runs the synchronous check and wraps its result in a completed task; the token is
            // not used.
            return Task.FromResult(Authorize(args));
        }
    }
}

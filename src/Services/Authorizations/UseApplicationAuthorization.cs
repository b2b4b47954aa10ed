/*
 * Checks the account plan status read from the credentials. Only a non-null status other than GOOD
 * produces a modal E0000022 alert.
 */
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Authorizations
{
    public class UseApplicationAuthorization : AbstractAuthorizeProvider
    {
        public UseApplicationAuthorization() { }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            string planStatus = args.Credentials.GetObject<string>("PlanStatus");
            bool authorized = (planStatus == "GOOD");
            IAuthorizationResult auth = new AuthorizationResult();
            // For example, "GOOD" passes and "EXPIRED" fails with the modal alert. A null status
            // also passes, because the alert is raised only for a non-null status.
            if (!authorized && planStatus != null)
                auth = new AuthorizationResult("E0000022") { AlertType = AlertTypes.Modal };
            return auth;
        }

        public override Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct)
        {
            return Task.FromResult(Authorize(args));
        }
    }
}

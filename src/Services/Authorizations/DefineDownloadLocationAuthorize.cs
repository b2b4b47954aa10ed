/*
 * Decides whether a download location may be defined, either for a given target channel or, when
 * none is given, for the user's plan. The public overrides cast the arguments to
 * DefineDownloadLocationAuthArgs and pass them to private overloads that hold identical logic, one
 * blocking and one awaited. With a target channel, claims are checked first and the channel's
 * DefineDownload value decides. Without one, the credentials' DefineDownload value decides. Each
 * refusal is an Alert, with E0000012 for the channel case and E0000006 for the plan case.
 */
using Hydrogen.Net.Core.Authorization;
using System;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Authorizations
{
    public class DefineDownloadLocationAuthorize : AbstractAuthorizeProvider
    {
        public DefineDownloadLocationAuthorize(ILoginService authenticationService) : base(authenticationService)
        {
        }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            // Direct cast, so arguments of another type throw InvalidCastException instead of
            // reaching the private overload.
            DefineDownloadLocationAuthArgs context = (DefineDownloadLocationAuthArgs) args;
            return Authorize(context);
        }

        public override Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, System.Threading.CancellationToken ct = new System.Threading.CancellationToken())
        {
            DefineDownloadLocationAuthArgs context = (DefineDownloadLocationAuthArgs) args;
            // Overload resolution picks the private method through the argument's static type; the
            // cancellation token is not passed along.
            return AuthorizeAsync(context);
        }

        private async Task<IAuthorizationResult> AuthorizeAsync(DefineDownloadLocationAuthArgs args)
        {
            IAuthorizationResult ret = new AuthorizationResult();

            // A null TargetChannel is what selects the plan-level check in the else branch.
            if (args.TargetChannel != null)
            {
                // Claims are checked only in the channel branch; the plan branch reads the
                // credentials directly.
                await CheckClaimsAsync(args);

                bool isAuthorized = args.TargetChannel.GetObject<bool>("Channel.{0}.DefineDownload");

                if (!isAuthorized)
                {
                    ret = new AuthorizationResult(GetErrorCodeForChannel(isAuthorized))
                    {
                        AlertType = AlertTypes.Alert
                    };
                }
            }
            else
            {
                bool isAuthorized = args.Credentials.GetObject<bool>("DefineDownload");

                if (!isAuthorized)
                {
                    ret = new AuthorizationResult(GetErrorCodeForPlan(isAuthorized))
                    {
                        AlertType = AlertTypes.Alert
                    };
                }
            }

            return ret;
        }

        private IAuthorizationResult Authorize(DefineDownloadLocationAuthArgs args)
        {
            IAuthorizationResult ret = new AuthorizationResult();
            if (args.TargetChannel != null)
            {
                CheckClaims(args);

                bool isAuthorized = args.TargetChannel.GetObject<bool>("Channel.{0}.DefineDownload");

                if(!isAuthorized)
                {
                    ret = new AuthorizationResult(GetErrorCodeForChannel(isAuthorized))
                    {
                        AlertType = AlertTypes.Alert
                    };
                }
            }
            else
            {
                bool isAuthorized = args.Credentials.GetObject<bool>("DefineDownload");

                if(!isAuthorized)
                {
                    ret = new AuthorizationResult(GetErrorCodeForPlan(isAuthorized))
                    {
                        AlertType = AlertTypes.Alert
                    };
                }
            }

            return ret;
        }

        /// <summary>
        /// Maps the flag to a code: false gives E0000012 and true gives E0000000. The callers here
        /// reach it only with false.
        /// </summary>
        private string GetErrorCodeForChannel(bool isAuthorized)
        {
            string errorCode = "E0000000";

            if(!isAuthorized)
            {
                errorCode = "E0000012";
            }

            return errorCode;
        }

        /// <summary>
        /// Same mapping as the channel variant, except that false gives E0000006.
        /// </summary>
        private string GetErrorCodeForPlan(bool isAuthorized)
        {
            string errorCode = "E0000000";

            if(!isAuthorized)
            {
                errorCode = "E0000006";
            }
            return errorCode;
        }
    }
}

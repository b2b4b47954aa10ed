/*
 * Decides access to a marketplace channel by polling. The channel's claims are refreshed until its
 * vendor-authorization value reads true or five minutes pass, and access is then granted only if
 * the channel is not locked. The public Authorize methods store the arguments in mArgs before the
 * private polling methods read them, so concurrent calls on one instance share that field.
 * Overriding ShouldForceCheck with the arguments' InvalidateClaims flag lets the caller force a
 * fresh fetch on every poll.
 */
using System;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Authorization.Arguments;
using System.Threading;
using System.Threading.Tasks;

namespace Hydrogen.Net.Services.Authorizations
{
    public class AccessMarketplaceChannelAuthorization : AbstractAuthorizeProvider
    {
        private AccessChannelAuthArgs mArgs;

        public AccessMarketplaceChannelAuthorization(ILoginService authenticationService) : base(authenticationService)
        {
        }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            // The as cast gives null for any other argument type, and every later read of mArgs
            // then throws NullReferenceException, so args must be AccessChannelAuthArgs.
            mArgs = args as AccessChannelAuthArgs;

            return Authorize();
        }

        public override async Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct)
        {
            mArgs = args as AccessChannelAuthArgs;

            return await AuthorizeAsync(ct);
        }

        /// <summary>
        /// When true, every polling pass refetches claims; when false, once the channel has a
        /// claims identity the loop keeps re-reading the same cached values until the five minutes
        /// run out.
        /// </summary>
        protected override bool ShouldForceCheck()
        {
            return mArgs.InvalidateClaims;
        }

        private IAuthorizationResult Authorize()
        {
            IAuthorizationResult result = new AuthorizationResult();

            // Any denial, whether from a timeout or a locked channel, becomes code E0000015 with
            // an error alert.
            if (!IsAuthorized())
            {
                result = new AuthorizationResult("E0000015")
                {
                    AlertType = AlertTypes.error,
                };
            }

            return result;
        }

        private async Task<IAuthorizationResult> AuthorizeAsync(CancellationToken ct)
        {
            IAuthorizationResult result = new AuthorizationResult();

            if (!await IsAuthorizedAsync(ct))
            {
                result = new AuthorizationResult("E0000015")
                {
                    AlertType = AlertTypes.error,
                };
            }

            return result;
        }

        private string GetErrorCode(bool isAuthorized)
        {
            string errorCode = "E0000000";

            if (!isAuthorized)
            {
                errorCode = "E0000015";
            }

            return errorCode;
        }

        private bool IsAuthorized()
        {
            bool CheckAccessResult = NOT_AUTHORIZED;
            DateTime checkAccessStartTime = DateTime.Now;
            // Each pass refreshes claims and checks vendor authorization. On success, the result
            // is the lock check and the loop ends; otherwise it waits 5 s. That is about 60
            // attempts in five minutes, after which NOT_AUTHORIZED is returned.
            while (DateTime.Now - checkAccessStartTime < TimeSpan.FromMinutes(5))
            {
                CheckClaims(mArgs);
                if (IsAuthorizedWithVendor())
                {
                    CheckAccessResult = IsChannelUnlocked();
                    break;
                }
                // Blocks the calling thread for the whole wait between polls.
                Thread.Sleep(5000);
            }
            return CheckAccessResult;
        }

        private async Task<bool> IsAuthorizedAsync(CancellationToken ct)
        {
            bool ret = NOT_AUTHORIZED;
            DateTime startTime = DateTime.Now;
            while (DateTime.Now - startTime < TimeSpan.FromMinutes(5))
            {
                // Cancellation is checked only at the start of each pass and the delay is not
                // given the token, so a cancel can take up to 5 s to be noticed. It returns
                // NOT_AUTHORIZED rather than throwing.
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                await CheckClaimsAsync(mArgs);
                if (IsAuthorizedWithVendor())
                {
                    ret = IsChannelUnlocked();
                    break;
                }

                await Task.Delay(5000);
            }

            return ret;
        }

        private bool IsAuthorizedWithVendor()
        {
            return mArgs.TargetChannel.GetObject<bool>("Channel.{0}.VendorAuthorization");
        }

        private bool IsChannelUnlocked()
        {
            // Negated, so a channel whose IsLocked value is true is denied.
            return !mArgs.TargetChannel.GetObject<bool>("Channel.{0}.IsLocked");
        }
    }
}

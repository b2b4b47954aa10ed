/*
 * Authorizes indexing content into a target channel by running a fixed list of checks that all
 * write into one shared AuthorizationResult. The constructor registers them in order: anonymous
 * caller, the channel's IndexContent permission, the content-count limit, and whether the content
 * can be copied. AuthorizeAsync checks claims, then awaits each check and stops as soon as the
 * result reports Result false, so the first failing check decides the error. Only the async path
 * is supported; the blocking Authorize throws NotSupportedException.
 */
using Hydrogen.Net.Core.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Extensions;

namespace Hydrogen.Net.Services.Authorizations
{
    public class IndexContentAuthorization : AbstractAuthorizeProvider
    {
        /// <summary>
        /// Each check gets the arguments and the shared result and marks a failure by setting
        /// ErrorCode, and usually AlertType, on it. The order of registration is the order of
        /// execution.
        /// </summary>
        private readonly List<Func<IndexContentAuthArgs, AuthorizationResult, System.Threading.Tasks.Task>> _checks 
            = new List<Func<IndexContentAuthArgs, AuthorizationResult, System.Threading.Tasks.Task>>();
        private IChannelService mChannelService;

        public IndexContentAuthorization(IChannelService channelService)
        {
            mChannelService = channelService;
            _checks.Add(CheckIfAnonymous);
            _checks.Add(IsEditableChannel);
            _checks.Add(WillBeUnderContentLimit);
            _checks.Add(IsContentCopyable);
        }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            throw new NotSupportedException();
        }

        public override async Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args,
            CancellationToken ct = new CancellationToken())
        {
            var contextArgs = (IndexContentAuthArgs) args;
            var ret = new AuthorizationResult();
            await CheckClaimsAsync(contextArgs);
            

            foreach (var check in _checks)
            {
                await check(contextArgs, ret);
                // Stopping here keeps a later check from overwriting the error code that an
                // earlier one wrote.
                if (ret.Result == false) break;
            }

            return ret;
        }

        private Task CheckIfAnonymous(IndexContentAuthArgs context, AuthorizationResult result)
        {
            if (context.Credentials.IsAnonymous)
            {
                // Sets only the code; AlertType keeps whatever value the result already has.
                result.ErrorCode = "E0000018";
            }

            return Task.CompletedTask;
        }

        private async Task WillBeUnderContentLimit(IndexContentAuthArgs context, AuthorizationResult result)
        {
            var contentThreshold = context.Credentials.GetObject<int>("Content.Threshold");
            var isLicensed = context.Credentials.GetObject<bool>("IsLicensed");

            int contentCount = await mChannelService.GetContentCount(context.TargetChannel);

            // Adds the existing count to the incoming count and compares the sum with the
            // threshold. For example, 95 existing plus 10 incoming with a threshold of 100 gives
            // 105 > 100 and E0000019, while 90 plus 10 equals 100 and passes. Licensed credentials
            // get a Warning and others a Stop.
            if ((contentCount + context.ContentCount) > contentThreshold & isLicensed)
            {
                result.AlertType = AlertTypes.Warning;
                result.ErrorCode = "E0000019";
            }
            else if ((contentCount + context.ContentCount) > contentThreshold && !isLicensed)
            {
                result.AlertType = AlertTypes.Stop;
                result.ErrorCode = "E0000019";
            }
        }

        private Task IsEditableChannel(IndexContentAuthArgs args, AuthorizationResult result)
        {
            if (!args.TargetChannel.GetObject<bool>("Channel.{0}.IndexContent"))
            {
                result.AlertType = AlertTypes.Alert;
                result.ErrorCode = "E0000015";
            }

            return Task.CompletedTask;
        }

        private Task IsContentCopyable(IndexContentAuthArgs args, AuthorizationResult result)
        {
            // Null Content passes this check; only a non-null list is inspected.
            if (args.Content == null) return Task.CompletedTask;
            var nonCopyableContents = args.Content.Any(c => !c.CanAddToChannel());
            if (nonCopyableContents)
            {
                result.AlertType = AlertTypes.Workflow;
                result.ErrorCode = "E0000028";
            }

            return Task.CompletedTask;
        }
    }
}

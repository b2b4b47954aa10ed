/*
 * Decides whether the current user may create another channel, turning away anonymous callers and
 * enforcing a per-credential limit on channel count. The blocking and async entry points run the
 * same steps in the same order. They check anonymity, count the listed channels that are their own
 * source, compare that count with the "Channel.Threshold" value from the credentials, and return a
 * default result when nothing fails.
 */
using Hydrogen.Net.Core.Authorization;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Extensions;

namespace Hydrogen.Net.Services.Authorizations
{
    public class CreateChannelAuthorize : AbstractAuthorizeProvider
    {
        /// <summary>
        /// Channel service used only to list channels for the count; it is set once by the
        /// constructor.
        /// </summary>
        private IChannelService mChannelService;

        public CreateChannelAuthorize(IChannelService channelService)
        {
            this.mChannelService = channelService;
        }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            var context = (CreateChannelAuthArgs) args;
            IAuthorizationResult ret = new AuthorizationResult();
            // Anonymous callers stop here with E0000024 as Information, so the channel service is
            // never queried for them.
            if (args.Credentials.IsAnonymous)
            {
                ret = new AuthorizationResult("E0000024")
                {
                    AlertType = AlertTypes.Information
                };
            }
            else
            {
                // Counts channels whose SourceChannelId is empty or equal to their own Id, which
                // leaves out channels derived from another one. With a threshold of 5, five such
                // channels already give 5 >= 5 and a refusal. The .Result call blocks until the
                // list arrives.
                var channelCountInLicense = mChannelService.GetAllWriteAsync().Result
                    .Where(i => i.SourceChannelId == Guid.Empty || i.SourceChannelId == i.Id).ToList().Count();
                var channelThreshold = args.Credentials.GetObject<int>("Channel.Threshold");

                if (channelCountInLicense >= channelThreshold)
                {
                    // Over the limit, licensed credentials get E0000025 as a Warning and
                    // unlicensed ones get it as a Stop.
                    ret = new AuthorizationResult("E0000025")
                    {
                        AlertType = args.Credentials.IsLicensed ? AlertTypes.Warning : AlertTypes.Stop
                    };
                }
            }

            return ret;
        }

        public override async Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args,
            CancellationToken ct = new CancellationToken())
        {
            var context = (CreateChannelAuthArgs) args;
            IAuthorizationResult ret = new AuthorizationResult();
            if (args.Credentials.IsAnonymous)
            {
                ret = new AuthorizationResult("E0000024")
                {
                    AlertType = AlertTypes.Information
                };
            }
            else
            {
                // Same count as the blocking path, but the channel list is awaited instead of
                // blocked on.
                var channelCountInLicense = (await mChannelService.GetAllWriteAsync())
                    .Where(i => i.SourceChannelId == Guid.Empty || i.SourceChannelId == i.Id).ToList().Count();
                var channelThreshold = args.Credentials.GetObject<int>("Channel.Threshold");

                if (channelCountInLicense >= channelThreshold)
                {
                    ret = new AuthorizationResult("E0000025")
                    {
                        AlertType = args.Credentials.IsLicensed ? AlertTypes.Warning : AlertTypes.Stop
                    };
                }
            }

            return ret;
        }
    }
}

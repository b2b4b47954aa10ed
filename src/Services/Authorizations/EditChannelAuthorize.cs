/*
 * Authorizes a channel edit in two stages. First the target channel must grant Edit at all; then
 * each field that actually differs from the new values must have its own permission. Both entry
 * points check claims before either stage. HasChannelChanged compares name, description and
 * download location and returns a flag set. Authorize then tests those flags in the order name,
 * description, download location and reports only the first refused field. A refused Edit gives
 * E0000015, and the field refusals give E0000014, E0000013 and E0000012, all as Alerts.
 */
using Hydrogen.Net.Core.Authorization;
using System;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Extensions;

namespace Hydrogen.Net.Services.Authorizations
{
    public class EditChannelAuthorize : AbstractAuthorizeProvider
    {
        /// <summary>
        /// Bit flags, so several changed fields fit in one value; for example, Name |
        /// DownloadLocation = 5.
        /// </summary>
        [Flags]
        private enum WhatGotModified
        {
            Nothing = 0,
            Name = 1 << 0,
            Description = 1 << 1,
            DownloadLocation = 1 << 2
        }

        public EditChannelAuthorize(ILoginService authenticationService) : base(authenticationService)
        {
        }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            EditChannelAuthArgs context = args as EditChannelAuthArgs;
            CheckClaims(context);
            return Authorize(context);
        }

        public override async Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct = new CancellationToken())
        {
            EditChannelAuthArgs channelEditAuthArgs = args as EditChannelAuthArgs;
            await CheckClaimsAsync(channelEditAuthArgs);
            return Authorize(channelEditAuthArgs);
        }

        private IAuthorizationResult Authorize(EditChannelAuthArgs args)
        {
            var ret = new AuthorizationResult();

            if (args.TargetChannel.GetObject<bool>("Channel.{0}.Edit"))
            {
                WhatGotModified modifiedItem = HasChannelChanged(args);

                // When no field differs, the default result is returned even if every field
                // permission is false.
                if (modifiedItem != WhatGotModified.Nothing)
                {
                    // The else-if chain reports one field only. If name and description both
                    // changed and only EditDescription is false, the result is E0000013; if
                    // EditName is also false, E0000014 wins.
                    if ((modifiedItem & WhatGotModified.Name) == WhatGotModified.Name && !args.TargetChannel.GetObject<bool>("Channel.{0}.EditName"))
                    {
                        ret = new AuthorizationResult("E0000014")
                        {
                            AlertType = AlertTypes.Alert
                        };
                    }
                    else if ((modifiedItem & WhatGotModified.Description) == WhatGotModified.Description && !args.TargetChannel.GetObject<bool>("Channel.{0}.EditDescription"))
                    {
                        ret = new AuthorizationResult("E0000013")
                        {
                            AlertType = AlertTypes.Alert
                        };
                    }
                    else if ((modifiedItem & WhatGotModified.DownloadLocation) == WhatGotModified.DownloadLocation && !args.TargetChannel.GetObject<bool>("Channel.{0}.DefineDownload"))
                    {
                        ret = new AuthorizationResult("E0000012")
                        {
                            AlertType = AlertTypes.Alert
                        };
                    }
                }
            }
            else
            {
                ret = new AuthorizationResult("E0000015")
                {
                    AlertType = AlertTypes.Alert
                };
            }

            return ret;
        }

        /// <summary>
        /// Returns the set of fields that differ rather than a bool. string.Compare is culture- and
        /// case-sensitive, so "Foo" against "foo" counts as a change. Null against an empty string
        /// also counts, because null sorts before any string.
        /// </summary>
        private WhatGotModified HasChannelChanged(EditChannelAuthArgs args)
        {
            WhatGotModified modifiedItem = WhatGotModified.Nothing;

            if (string.Compare(args.NewChannelName, args.TargetChannel.Name) != 0)
            {
                modifiedItem |= WhatGotModified.Name;
            }

            if (string.Compare(args.NewChannelDescription, args.TargetChannel.Description) != 0)
            {
                modifiedItem |= WhatGotModified.Description;
            }

            if (string.Compare(args.NewChannelDownloadLocation, args.TargetChannel.DownloadLocation) != 0)
            {
                modifiedItem |= WhatGotModified.DownloadLocation;
            }

            return modifiedItem;
        }
    }
}

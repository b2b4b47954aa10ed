using System.Collections.Generic;

namespace Hydrogen.Net.Core.Authorization
{
    /// <summary>
    /// Claim names shared by the authorization code.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The channel permission a content item takes over from its channels: it may be copied
        /// (added) to another channel ("Channel.&lt;id&gt;.Copy" becomes "Content.&lt;id&gt;.Copy").
        /// </summary>
        public const string CLAIMS_CONTENT = "Copy";

        /// <summary>
        /// Claim types of the signed-in user that are passed on to the CAD plug-in (no tokens).
        /// </summary>
        public static IEnumerable<string> PLUGIN_CLAIMS { get; } = new[]
        {
            "AvailUserId",
            "AccountId",
            "Email",
            "DisplayName",
            "IsAnonymous",
            "IsLicensed",
            "PlanStatus",
            "Plugin.SeeProjectMode",
            "ThumbnailLocation"
        };
    }
}

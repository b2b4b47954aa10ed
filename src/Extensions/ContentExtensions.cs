using System.Linq;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Authorization;

namespace Hydrogen.Net.Extensions
{
    public static class ContentExtensions
    {
        /// <summary>
        /// True when the content carries the permission claim, derived from its channels by
        /// DeriveClaims, that lets it be added to another channel: "Content.&lt;id&gt;." followed
        /// by Constants.CLAIMS_CONTENT.
        /// </summary>
        public static bool CanAddToChannel(this IContent content)
        {
            var permission = "Content." + content.Id + "." + Constants.CLAIMS_CONTENT;
            return content.Claims != null && content.Claims.Any(claim => claim.Type == "Permission" && claim.Value == permission);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.Core.Extensions
{
    public static class MetadataExtension
    {
        /// <summary>
        /// True when <paramref name="owner"/> keeps metadata on the item.
        /// </summary>
        public static bool HasOwner(this IEnumerable<OwnersMetadata> metadata, string owner)
        {
            return metadata != null && metadata.Any(m => string.Equals(m.Owner, owner, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The metadata <paramref name="owner"/> keeps on the item, or null.
        /// </summary>
        public static OwnersMetadata ByOwner(this IEnumerable<OwnersMetadata> metadata, string owner)
        {
            return metadata?.FirstOrDefault(m => string.Equals(m.Owner, owner, StringComparison.OrdinalIgnoreCase));
        }
    }
}

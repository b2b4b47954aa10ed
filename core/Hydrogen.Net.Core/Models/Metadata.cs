using System.Collections.Generic;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// The metadata one owner (a provider id) keeps on a content item.
    /// </summary>
    public class OwnersMetadata
    {
        public string Owner { get; set; }

        public ICollection<MetadataItem> Collection { get; set; } = new List<MetadataItem>();
    }

    /// <summary>
    /// One metadata value.
    /// </summary>
    public class MetadataItem
    {
        public string Key { get; set; }

        public string Value { get; set; }

        public string Type { get; set; }

        public bool IsVisible { get; set; }

        public string DisplayKey { get; set; }
    }
}

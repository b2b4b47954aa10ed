using System;
using System.Collections.Generic;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using Newtonsoft.Json;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// A content item made by indexing a file or web page, before it is added to a channel.
    /// </summary>
    public class IndexContent : IIndexContent
    {
        public string SHA256Hash { get; set; }

        public string Title { get; set; }

        public DateTime DateCreated { get; set; }

        public DateTime DateModified { get; set; }

        public List<IndexLocation> Locations { get; set; } = new List<IndexLocation>();

        public List<IndexTag> TagsToAdd { get; set; } = new List<IndexTag>();

        public List<OwnersMetadata> Metadata { get; set; } = new List<OwnersMetadata>();

        public IndexThumbnail Thumbnail { get; set; }

        /// <summary>
        /// Channels the item is to be taken out of when it is added to the destination channel.
        /// </summary>
        [JsonConverter(typeof(ConcreteListTypeConverter<IIndexChannel, Channel>))]
        public IEnumerable<IIndexChannel> ChannelsToRemove { get; set; } = new List<IIndexChannel>();
    }

    public class IndexLocation
    {
        public string Value { get; set; }
    }

    public class IndexTag
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }

    public class IndexThumbnail
    {
        public string SmallPreview { get; set; }

        public string LargePreview { get; set; }
    }
}

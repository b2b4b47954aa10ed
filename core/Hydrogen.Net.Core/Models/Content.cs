using System;
using System.Collections.Generic;
using System.Security.Claims;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Interfaces.Strategies;
using Newtonsoft.Json;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// A content item: where it is, which channels hold it, its tags, metadata and previews.
    /// </summary>
    public class Content : IContent
    {
        public Guid Id { get; set; }

        /// <summary>
        /// SHA-256 of the file, base64.
        /// </summary>
        public string Avaid { get; set; }

        public string Title { get; set; }

        public string DisplayTitle { get; set; }

        public string IndexPath { get; set; }

        [JsonConverter(typeof(ConcreteListTypeConverter<ILocation, Location>))]
        public IList<ILocation> Locations { get; set; } = new List<ILocation>();

        [JsonConverter(typeof(ConcreteListTypeConverter<IChannel, Channel>))]
        public IList<IChannel> Channels { get; set; } = new List<IChannel>();

        [JsonConverter(typeof(ConcreteListTypeConverter<IParameter, Parameter>))]
        public IEnumerable<IParameter> Parameters { get; set; } = new List<IParameter>();

        public ICollection<OwnersMetadata> Metadata { get; set; } = new List<OwnersMetadata>();

        public Thumbnail Thumbnail { get; set; }

        /// <summary>
        /// Claims derived for this item from its channels' claims (not stored).
        /// </summary>
        [JsonIgnore]
        public ICollection<Claim> Claims { get; } = new List<Claim>();

        [JsonIgnore]
        public IThumbnailProvider ThumbnailProvider { get; set; }

        IThumbnail IContent.Thumbnail => Thumbnail;
    }
}

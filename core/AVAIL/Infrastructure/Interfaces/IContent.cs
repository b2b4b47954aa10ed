using System;
using System.Collections.Generic;
using System.Security.Claims;
using AVAIL.Infrastructure.Interfaces.Strategies;
using Hydrogen.Net.Core.Models;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A content item of the library.
    /// </summary>
    public interface IContent
    {
        Guid Id { get; }

        /// <summary>
        /// SHA-256 of the file, base64.
        /// </summary>
        string Avaid { get; }

        IList<IChannel> Channels { get; set; }

        ICollection<Claim> Claims { get; }

        IList<ILocation> Locations { get; }

        IEnumerable<IParameter> Parameters { get; }

        ICollection<OwnersMetadata> Metadata { get; }

        IThumbnail Thumbnail { get; }

        IThumbnailProvider ThumbnailProvider { get; set; }
    }
}

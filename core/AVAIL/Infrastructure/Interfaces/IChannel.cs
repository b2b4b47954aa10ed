using System;
using System.Collections.Generic;
using System.Security.Claims;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A channel with the user's claims on it.
    /// </summary>
    public interface IChannel : IIndexChannel
    {
        string Description { get; }

        string DownloadLocation { get; }

        string PreviewImage { get; }

        Guid SourceChannelId { get; }

        bool IsGlobal { get; }

        IEnumerable<Claim> Claims { get; set; }

        /// <summary>
        /// True once <see cref="Claims"/> has been assigned.
        /// </summary>
        bool IsClaimsIdentitySet { get; }

        /// <summary>
        /// Fills "{0}" in <paramref name="key"/> with the channel id and answers from the channel's
        /// claims: for bool, whether a Permission claim with that value exists; otherwise the value
        /// of the claim of that type converted to <typeparamref name="T"/>.
        /// </summary>
        T GetObject<T>(string key);
    }
}

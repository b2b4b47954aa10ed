using System;
using System.Collections.Generic;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// A shareable link to items of a channel. The server stores it and answers its URL.
    /// </summary>
    public class Link : ILink
    {
        public Guid ChannelId { get; set; }

        public List<Guid> ContentIds { get; set; } = new List<Guid>();
    }
}

using System;
using System.Collections.Generic;

namespace AVAIL.Infrastructure
{
    /// <summary>
    /// A layout of key cards shown for a channel.
    /// </summary>
    public class KeyCardLayout
    {
        public Guid Id { get; set; }

        public Guid ChannelId { get; set; }

        public string Name { get; set; }

        public List<KeyCard> KeyCards { get; set; } = new List<KeyCard>();
    }
}

using System;
using System.Collections.Generic;

namespace AVAIL.Infrastructure
{
    /// <summary>
    /// A named group of channels that add-in applications can be given.
    /// </summary>
    public class ChannelGroup
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public List<Guid> ChannelIds { get; set; } = new List<Guid>();
    }
}

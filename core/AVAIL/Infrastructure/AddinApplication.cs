using System;
using System.Collections.Generic;

namespace AVAIL.Infrastructure
{
    /// <summary>
    /// An add-in application registered at the server, with the channel groups it may use.
    /// </summary>
    public class AddinApplication
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public List<Guid> ChannelGroupIds { get; set; } = new List<Guid>();
    }
}

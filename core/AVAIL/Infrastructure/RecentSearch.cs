using System;

namespace AVAIL.Infrastructure
{
    /// <summary>
    /// A search the user ran in a channel, as remembered by the server.
    /// </summary>
    public class RecentSearch
    {
        public Guid Id { get; set; }

        public string ChannelId { get; set; }

        public string SearchText { get; set; }

        public DateTime DateCreated { get; set; }
    }
}

using System;
using System.Collections.Generic;
using AVAIL.Infrastructure;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// An entry of a channel's change log.
    /// </summary>
    public class ChangeLogItemDTO
    {
        public Guid ChannelId { get; set; }

        public DateTimeOffset ChangeDate { get; set; }

        public Guid? AuthorId { get; set; }

        public string AuthorName { get; set; }

        public ChangeLogType Type { get; set; }

        public ChangeInfo Change { get; set; }
    }

    /// <summary>
    /// What a change-log entry is about: content ids with their titles.
    /// </summary>
    public class ChangeInfo
    {
        public Dictionary<Guid, string> Content { get; set; } = new Dictionary<Guid, string>();
    }
}

using System;
using Newtonsoft.Json;

namespace AVAIL.Infrastructure
{
    /// <summary>
    /// One card of a <see cref="KeyCardLayout"/>. <see cref="Parent"/> is set by the client after
    /// fetching, and is not serialized.
    /// </summary>
    public class KeyCard
    {
        public Guid Id { get; set; }

        public string Key { get; set; }

        public string Value { get; set; }

        [JsonIgnore]
        public KeyCardLayout Parent { get; set; }
    }
}

using System;
using AVAIL.Infrastructure.Events;

namespace Hydrogen.Net.Core.Events.ContentEvents
{
    /// <summary>
    /// Result of a search for a moved content item.
    /// </summary>
    public class ContentEventArgs : EventArgs
    {
        public string Avaid { get; set; }

        public string BadPath { get; set; }

        public string NewPath { get; set; }

        public string NewTitle { get; set; }

        public bool IsFound { get; set; }
    }

    /// <summary>
    /// Published when a search for a moved content item ends.
    /// </summary>
    public class ContentScanComplete : PubSubEvent<ContentEventArgs>
    {
    }

    /// <summary>
    /// Published when the cloud storage session token has expired.
    /// </summary>
    public class ExpiredToken : PubSubEvent<object>
    {
    }
}

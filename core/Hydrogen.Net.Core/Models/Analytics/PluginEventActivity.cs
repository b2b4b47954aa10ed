using System.Collections.Generic;
using AVAIL.Infrastructure.Analytics.Enums;

namespace Hydrogen.Net.Core.Models.Analytics
{
    /// <summary>
    /// An analytics event reported by the CAD plug-in (sent as JSON over the pipe).
    /// </summary>
    public class PluginEventActivity
    {
        public string Category { get; set; }

        public string Action { get; set; }

        public string Label { get; set; }

        public string UserID { get; set; }

        public string AccountID { get; set; }

        public string SourceMode { get; set; }

        public bool IsUserActivity { get; set; }

        public Dictionary<Dimension, string> CustomDimensions { get; set; } = new Dictionary<Dimension, string>();

        public void SetCustomDimension(Dimension dimension, string value)
        {
            CustomDimensions[dimension] = value;
        }
    }
}

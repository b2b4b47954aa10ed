using System.Collections.Generic;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.Core
{
    /// <summary>
    /// Builds what the server is sent when a content item is published to a cloud channel.
    /// </summary>
    public static class CloudContentFactory
    {
        public static CloudContent CreateCloudContent(Content content, List<string> associatedFiles)
        {
            return new CloudContent
            {
                Content = content,
                AssociatedFiles = associatedFiles == null ? new List<string>() : new List<string>(associatedFiles)
            };
        }
    }
}

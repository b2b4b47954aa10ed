using System.Collections.Generic;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// A published content item with the URLs of the files uploaded with it (associated text files
    /// and thumbnails).
    /// </summary>
    public class CloudContent
    {
        public Content Content { get; set; }

        public List<string> AssociatedFiles { get; set; } = new List<string>();
    }
}

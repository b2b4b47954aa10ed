using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// A path or URL where a content item is found.
    /// </summary>
    public class Location : ILocation
    {
        public string Value { get; set; }
    }
}

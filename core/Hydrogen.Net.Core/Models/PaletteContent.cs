using AVAIL.Infrastructure.Interfaces.Strategies;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// An item of a palette: its id, name, file and preview URL, and the chain that loads its
    /// thumbnail.
    /// </summary>
    public class PaletteContent
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Location { get; set; }

        public string ThumbnailUri { get; set; }

        public IThumbnailProvider ThumbnailProvider { get; set; }
    }
}

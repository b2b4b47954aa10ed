using System;

namespace AVAIL.Infrastructure.Models
{
    /// <summary>
    /// A named palette of content items.
    /// </summary>
    public class Palette
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}

using System;

namespace AVAIL.Infrastructure.Models
{
    /// <summary>
    /// A category assigned to the relation between two content items.
    /// </summary>
    public class ContentCategory
    {
        public Guid ContentId { get; set; }

        public Guid TargetContentId { get; set; }

        public Guid CategoryId { get; set; }
    }
}

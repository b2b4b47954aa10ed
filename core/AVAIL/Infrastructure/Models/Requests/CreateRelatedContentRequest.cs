using System;

namespace AVAIL.Infrastructure.Models.Requests
{
    /// <summary>
    /// Relates a content item to another.
    /// </summary>
    public class CreateRelatedContentRequest
    {
        public Guid TargetContentId { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace AVAIL.Infrastructure.Models.Requests
{
    /// <summary>
    /// Ids of the content items related to a content item.
    /// </summary>
    public class GetRelatedContentResponse
    {
        public Guid ContentId { get; set; }

        public List<Guid> RelatedContentIds { get; set; } = new List<Guid>();
    }
}

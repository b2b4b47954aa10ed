/*
 * Names both ends of a created relation: the content item and the target it was related to.
 */
using System;

namespace AVAIL.Infrastructure.Models.Requests
{
    /// <summary>
    /// The relation created.
    /// </summary>
    public class CreateRelatedContentResponse
    {
        public Guid ContentId { get; set; }

        public Guid TargetContentId { get; set; }
    }
}

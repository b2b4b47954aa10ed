using System;

namespace AVAIL.Infrastructure.Models.Requests
{
    /// <summary>
    /// Assigns a category to the relation with a related content item.
    /// </summary>
    public class CreateOrUpdateContentCategoryRequest
    {
        public Guid TargetContentId { get; set; }

        public Guid CategoryId { get; set; }
    }
}

using System.Collections.Generic;
using AVAIL.Infrastructure.Models;

namespace AVAIL.Infrastructure.Models.Requests
{
    /// <summary>
    /// The categories assigned to a content item's relations.
    /// </summary>
    public class GetContentCategoryResponse
    {
        public List<ContentCategory> ContentCategories { get; set; } = new List<ContentCategory>();
    }
}

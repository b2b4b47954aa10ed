/*
 * Wraps the category assignments that were made. The list is set only by the constructor.
 */
using System.Collections.Generic;
using AVAIL.Infrastructure.Models;

namespace AVAIL.Infrastructure.Models.Requests
{
    /// <summary>
    /// The category assignments made.
    /// </summary>
    public class CreateOrUpdateContentCategoryResponse
    {
        public List<ContentCategory> ContentCategories { get; private set; }

        public CreateOrUpdateContentCategoryResponse(List<ContentCategory> contentCategories)
        {
            // A null argument becomes an empty list, so readers never see ContentCategories as
            // null.
            ContentCategories = contentCategories ?? new List<ContentCategory>();
        }
    }
}

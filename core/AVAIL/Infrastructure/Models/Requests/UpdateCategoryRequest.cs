using System;

namespace AVAIL.Infrastructure.Models.Requests
{
    /// <summary>
    /// New name of a category.
    /// </summary>
    public class UpdateCategoryRequest
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}

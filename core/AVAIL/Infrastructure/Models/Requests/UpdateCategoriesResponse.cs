using System.Collections.Generic;
using AVAIL.Infrastructure.Models;

namespace AVAIL.Infrastructure.Models.Requests
{
    /// <summary>
    /// The categories after the update.
    /// </summary>
    public class UpdateCategoriesResponse
    {
        public List<Category> Categories { get; set; } = new List<Category>();
    }
}

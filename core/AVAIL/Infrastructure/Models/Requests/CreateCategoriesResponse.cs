/*
 * Holds the categories that were created. The list starts empty, so it is null only if a caller
 * sets it to null.
 */
using System.Collections.Generic;
using AVAIL.Infrastructure.Models;

namespace AVAIL.Infrastructure.Models.Requests
{
    /// <summary>
    /// The categories created.
    /// </summary>
    public class CreateCategoriesResponse
    {
        public List<Category> Categories { get; set; } = new List<Category>();
    }
}

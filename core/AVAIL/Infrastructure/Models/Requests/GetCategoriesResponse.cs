using System.Collections.Generic;
using AVAIL.Infrastructure.Models;

namespace AVAIL.Infrastructure.Models.Requests
{
    /// <summary>
    /// The relation categories of the account.
    /// </summary>
    public class GetCategoriesResponse
    {
        public List<Category> Categories { get; set; } = new List<Category>();
    }
}

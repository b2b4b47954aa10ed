using System;

namespace AVAIL.Infrastructure.Models
{
    /// <summary>
    /// A category of content relations.
    /// </summary>
    public class Category
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}

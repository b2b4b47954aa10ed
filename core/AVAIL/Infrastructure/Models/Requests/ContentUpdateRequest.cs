using System;
using System.Collections.Generic;

namespace AVAIL.Infrastructure.Models.Requests
{
    /// <summary>
    /// Changes to a content item.
    /// </summary>
    public class ContentUpdateRequest
    {
        public Guid Id { get; set; }

        public string Title { get; set; }

        public List<string> Locations { get; set; }
    }
}

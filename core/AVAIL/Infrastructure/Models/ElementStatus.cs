using System;

namespace AVAIL.Infrastructure.Models
{
    /// <summary>
    /// Outcome of updating one item.
    /// </summary>
    public class ElementStatus
    {
        public Guid Id { get; set; }

        public bool Success { get; set; }

        public string Message { get; set; }
    }
}

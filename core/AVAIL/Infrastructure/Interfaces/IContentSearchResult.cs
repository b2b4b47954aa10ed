using System.Collections.Generic;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Content found by a search.
    /// </summary>
    public interface IContentSearchResult
    {
        IEnumerable<IContent> Results { get; }
    }
}

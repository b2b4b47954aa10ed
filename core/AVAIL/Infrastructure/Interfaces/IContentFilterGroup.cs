using System.Collections.Generic;
using AVAIL.Infrastructure;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A group of index filters that includes or excludes items.
    /// </summary>
    public interface IContentFilterGroup
    {
        FilterType Type { get; }

        IEnumerable<IIndexFilter> Filters { get; }
    }
}

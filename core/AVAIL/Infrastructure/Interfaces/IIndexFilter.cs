using AVAIL.Infrastructure;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// One filter of an index job.
    /// </summary>
    public interface IIndexFilter
    {
        FilterFunction Function { get; }

        FilterAppliesTo AppliesTo { get; }

        string Parameter { get; }

        FilterAssociation PreviousAssociation { get; }
    }
}

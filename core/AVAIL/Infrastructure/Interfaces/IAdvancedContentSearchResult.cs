namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Content found by an advanced search.
    /// </summary>
    public interface IAdvancedContentSearchResult : IContentSearchResult
    {
    }
}

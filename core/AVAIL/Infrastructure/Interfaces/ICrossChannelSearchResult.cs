namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Content found by a search over several channels.
    /// </summary>
    public interface ICrossChannelSearchResult : IContentSearchResult
    {
    }
}

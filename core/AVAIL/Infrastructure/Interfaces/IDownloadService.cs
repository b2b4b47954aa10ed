namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Gives local copies of content.
    /// </summary>
    public interface IDownloadService
    {
        /// <summary>
        /// The content with its cached local copy where one exists.
        /// </summary>
        IContent GetContentFromCache(IContent content);
    }
}

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Looks for content files that have moved.
    /// </summary>
    public interface IScanService
    {
        void Init();

        void BeginScanForContent(IContent content, IChannel channel);

        void ClearScanServiceQueue();
    }
}

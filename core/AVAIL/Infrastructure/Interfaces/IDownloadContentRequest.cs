namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A request to download a content item.
    /// </summary>
    public interface IDownloadContentRequest
    {
        string RequestId { get; }

        IContent Content { get; }

        IChannel TargetChannel { get; }

        object State { get; }
    }
}


/*
 * Describes a finished download. It returns the request's id, content, target channel and state,
 * together with the channel that hosted the content and the authorization outcome.
 */
namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Outcome of a content download.
    /// </summary>
    public interface IDownloadContentResult
    {
        string RequestId { get; }

        IChannel HostChannel { get; }

        IContent Content { get; }

        IChannel TargetChannel { get; }

        IAuthorizationResult AuthorizationResult { get; }

        object State { get; }
    }
}

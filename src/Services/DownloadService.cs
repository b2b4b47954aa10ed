/*
 * Immutable carriers for a content download. The request holds the content, an optional target
 * channel and caller state, and is identified by the content's id as a string. The result repeats
 * the request id, target channel and state, and adds the host channel and the authorization
 * result. All properties are set only in the constructors.
 */
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Models;

namespace Hydrogen.Net.Services
{
    public class DownloadContentResult : IDownloadContentResult
    {
        public string RequestId { get; private set; }
        public IChannel HostChannel { get; private set; }
        public IContent Content { get; private set; }
        public IChannel TargetChannel { get; private set; }
        public IAuthorizationResult AuthorizationResult { get; private set; }

        /// <summary>
        /// Opaque caller state passed through unchanged; nothing here reads it.
        /// </summary>
        public object State { get; private set; }

        public DownloadContentResult(string requestId, IChannel hostChannel, IContent content, IChannel targetChannel, IAuthorizationResult authResult, object state = null)
        {
            this.RequestId = requestId;
            this.HostChannel = hostChannel;
            this.Content = content;
            this.TargetChannel = targetChannel;
            this.State = state;
            this.AuthorizationResult = authResult;
        }
    }

    public class DownloadContentRequest : IDownloadContentRequest
    {
        public IContent Content { get; private set; }
        public IChannel TargetChannel { get; private set; }
        public object State { get; private set; }

        public string RequestId { get; private set; }

        public DownloadContentRequest(IContent content, IChannel targetChannel = null, object state = null)
        {
            this.Content = content;
            this.TargetChannel = targetChannel;
            this.State = state;
            // The request id comes from content.Id, so content must not be null or the constructor
            // throws.
            this.RequestId = content.Id.ToString();
        }
    }
}

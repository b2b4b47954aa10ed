using System.Collections.Generic;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Core.Authorization
{
    /// <summary>
    /// Input of a check on a channel: who asks and which channel.
    /// </summary>
    public class ChannelAuthorizationArgs : IAuthorizationArgs
    {
        public ILocalCredentials Credentials { get; set; }

        public IChannel TargetChannel { get; set; }
    }

    public class FlagAuthArgs : ChannelAuthorizationArgs
    {
    }

    /// <summary>
    /// Without a target channel the user's plan decides.
    /// </summary>
    public class DefineDownloadLocationAuthArgs : ChannelAuthorizationArgs
    {
    }

    public class EditChannelAuthArgs : ChannelAuthorizationArgs
    {
        public string NewChannelName { get; set; }

        public string NewChannelDescription { get; set; }

        public string NewChannelDownloadLocation { get; set; }
    }

    public class IndexContentAuthArgs : ChannelAuthorizationArgs
    {
        /// <summary>
        /// Number of items to be added.
        /// </summary>
        public int ContentCount { get; set; }

        /// <summary>
        /// Existing items to be added (copied from other channels), or null.
        /// </summary>
        public IEnumerable<IContent> Content { get; set; }
    }

    public class OpenContentAuthArgs : ChannelAuthorizationArgs
    {
    }

    public class OpenLocationAuthArgs : ChannelAuthorizationArgs
    {
    }

    public class RemoveContentAuthArgs : ChannelAuthorizationArgs
    {
    }

    public class ShareChannelAuthArgs : ChannelAuthorizationArgs
    {
    }

    public class CreateChannelAuthArgs : IAuthorizationArgs
    {
        public ILocalCredentials Credentials { get; set; }
    }

    public class DownloadContentAuthArgs : IAuthorizationArgs
    {
        public ILocalCredentials Credentials { get; set; }

        public IEnumerable<IChannel> SourceChannels { get; set; }
    }

    public class TagEditorAuthArgs : IAuthorizationArgs
    {
        public ILocalCredentials Credentials { get; set; }
    }
}

/*
 * Implements chains of thumbnail handlers in which each handler either returns an image source as
 * a completed task or defers to its successor through NextAsync. ChannelThumbnailProvider is the
 * base for channel handlers. It ends the chain with a null result when there is no successor or
 * cancellation was requested. Both channel and content handlers store their inputs on the instance
 * before working, so that the next handler is given the same arguments.
 */
namespace Hydrogen.Net.Strategies
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using AVAIL.Infrastructure.Interfaces;
    using AVAIL.Infrastructure.Interfaces.Models;
    using AVAIL.Infrastructure.Interfaces.Strategies;
    using AVAIL.Infrastructure.ValueTypes.Strategies;

    using Hydrogen.Net.Core.Extensions;
    using Hydrogen.Net.Core.Interfaces.Services;
    using Hydrogen.Net.Helpers;
    using Hydrogen.Net.Services;
    using Hydrogen.Net.Utilities;

    public abstract class ChannelThumbnailProvider : StrategyBase, IChannelThumbnailProvider
    {
        /// <summary>
        /// Set by HandleAsync before any other work, because NextAsync forwards this stored value
        /// rather than a parameter.
        /// </summary>
        public IChannel Channel { get; protected set; }

        /// <summary>
        /// Gets or sets the successor. Defaults to null.
        /// </summary>
        /// <value>The successor.</value>
        public IChannelThumbnailProvider Successor
        {
            get
            {
                return this._nextHandler;
            }
            set
            {
                this._nextHandler = value;
            }
        }

        /// <summary>
        /// Protected so that subclasses can reach the successor directly. A null value marks the
        /// end of the chain.
        /// </summary>
        protected IChannelThumbnailProvider _nextHandler;

        /// <summary>
        /// A handler built this way is the last in its chain unless Successor is assigned later.
        /// </summary>
        protected ChannelThumbnailProvider(AServiceBase serviceBase) : this(serviceBase, (IChannelThumbnailProvider)null)
        {
        }

        public ChannelThumbnailProvider(AServiceBase service, IChannelThumbnailProvider successor) : base(service)
        {
            this._nextHandler = successor;
        }

        public abstract Task<object> HandleAsync(IChannel channel, CancellationToken token);

        protected Task<object> NextAsync(CancellationToken token)
        {
            // For example, if the token is already cancelled, the call returns null at once even
            // when a successor exists, so no later handler runs.
            if (this._nextHandler == null || token.IsCancellationRequested)
            {
                return Task.FromResult((object)null);
            }
            // Relies on Channel having been set by the current HandleAsync call. Otherwise the
            // successor would receive the channel from an earlier call, or null.
            return this._nextHandler.HandleAsync(Channel, token);
        }
    }

    public class CustomWebThumbnailProvider : ThumbnailProvider
    {
        public CustomWebThumbnailProvider(AServiceBase service) : this(service, (IThumbnailProvider)null)
        {
        }

        public CustomWebThumbnailProvider(AServiceBase service, IThumbnailProvider successor) : base(service, successor)
        {
        }

        public override Task<object> HandleAsync(IContent content, ThumbnailType thumbnailType, CancellationToken token)
        {
            this.Content = content;
            this.ThumbnailType = thumbnailType;
            object img = null;

            if (token.IsCancellationRequested)
            {
                return Task.FromResult(img);
            }
            // Null when the content has no locations.
            string location = content.Locations.FirstOrDefault()?.Value;
            // Fills an empty small preview in place on the content object. The derived YouTube
            // image then passes the small-type checks below instead of sending the request down
            // the chain.
            if (content.Thumbnail != null && string.IsNullOrEmpty(content.Thumbnail.SmallPreview) && ThumbnailHelper.IsYouTubeUrl(location))
            {
                content.Thumbnail.SmallPreview = ThumbnailHelper.ExtractYoutubeThumbnail(location);
            }

            // Vimeo
            if (ThumbnailType == ThumbnailType.Large && !string.IsNullOrEmpty(content.Thumbnail?.LargePreview) && ThumbnailHelper.IsVimeoUrl(content.Thumbnail.LargePreview))
            {
                // Vimeo large previews are returned unchanged and skip SecureLoopback.
                img = content.Thumbnail.LargePreview;
                return Task.FromResult(img);
            }
            // Defers when there is no thumbnail, when the preview for the requested size is null,
            // or when the type is Square or None. Only Small, SmallOutline and Large with a
            // non-null preview go on.
            if (content.Thumbnail == null ||
                ((content.Thumbnail.SmallPreview == null && (ThumbnailType == ThumbnailType.Small || ThumbnailType == ThumbnailType.SmallOutline))
                || (content.Thumbnail.LargePreview == null && ThumbnailType == ThumbnailType.Large) ||
                (thumbnailType == ThumbnailType.Square || thumbnailType == ThumbnailType.None)))
            {
                return NextAsync(token);
            }

            if (ThumbnailType == ThumbnailType.Small || ThumbnailType == ThumbnailType.SmallOutline)
            {
                // Small and SmallOutline both use the small preview, passed through
                // SecureLoopback.
                img = UrlAuthenticationUtility.SecureLoopback(content.Thumbnail.SmallPreview);
            }
            else if (thumbnailType == ThumbnailType.Large)
            {
                img = UrlAuthenticationUtility.SecureLoopback(content.Thumbnail.LargePreview);
            }

            return Task.FromResult(img);
        }

        private delegate object LoadBitmapImage(System.IO.MemoryStream ms);
    }

    public class WebChannelThumbnailProvider : ChannelThumbnailProvider
    {
        public WebChannelThumbnailProvider(AServiceBase service) : this(service, (IChannelThumbnailProvider)null)
        {
        }

        public WebChannelThumbnailProvider(AServiceBase service, IChannelThumbnailProvider successor) : base(service, successor)
        {
        }


        /// <summary>
        /// Handles the specified channel.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="token">The cancellation token.</param>
        /// <returns></returns>
        public override Task<object> HandleAsync(IChannel channel, CancellationToken token)
        {
            this.Channel = channel;
            object img = null;

            if (token.IsCancellationRequested)
            {
                return Task.FromResult(img);
            }

            // A preview image that is not a valid URL leaves img null. This handler returns that
            // null without calling NextAsync.
            if(channel.PreviewImage.IsValidUrl())
            {
                img = UrlAuthenticationUtility.SecureLoopback(channel.PreviewImage);
            }

            return Task.FromResult(img);
        }
    }

    public class CustomImageThumbnailProvider : ThumbnailProvider
    {
        public CustomImageThumbnailProvider(AServiceBase service) : this(service, (IThumbnailProvider)null)
        {
        }

        public CustomImageThumbnailProvider(AServiceBase service, IThumbnailProvider successor) : base(service, successor)
        {
        }

        public override Task<object> HandleAsync(IContent content, ThumbnailType thumbnailType, CancellationToken token)
        {
            this.Content = content;
            this.ThumbnailType = thumbnailType;
            // When there is no first file, or no matching image file is found, the request falls
            // through to NextAsync.
            var file = FirstFile();
            if (file != null)
            {
                string imageFile;
                if (GetImageFile(file.FullName, out imageFile))
                {
                    try
                    {
                        // The try covers only exceptions thrown while LoadImageAsync is being
                        // started. Those are logged, and the request then goes on to the next
                        // handler.
                        return LoadImageAsync(imageFile, token);
                    }
                    catch (Exception ex)
                    {
                        LOG.Error("Error loading custom image - ERROR ", ex);
                        return this.NextAsync(token);
                    }
                }

                return this.NextAsync(token);
            }

            return this.NextAsync(token);
        }
    }

    public class ShellThumbnailProvider : ThumbnailProvider
    {
        public ShellThumbnailProvider(AServiceBase service) : this(service, (IThumbnailProvider)null)
        {
        }

        public ShellThumbnailProvider(AServiceBase service, IThumbnailProvider successor) : base(service, successor)
        {
        }

        public override Task<object> HandleAsync(IContent content, ThumbnailType thumbnailType, CancellationToken token)
        {
            this.Content = content;
            this.ThumbnailType = thumbnailType;
            // A cancelled token returns null directly instead of going through NextAsync.
            if (token.IsCancellationRequested)
            {
                return Task.FromResult<object>(null);
            }
            var file = FirstFile();
            if (file != null)
            {
                // Once a first file exists, its full path is loaded and no later handler is
                // consulted.
                return LoadImageAsync(file.FullName, token);
            }
            return this.NextAsync(token);
        }
    }
}

using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;

namespace AVAIL.Infrastructure.Interfaces.Strategies
{
    /// <summary>
    /// A link of the chain that finds a content item's thumbnail.
    /// </summary>
    public interface IThumbnailProvider
    {
        /// <summary>
        /// The thumbnail (an image, or the URL of one), or what the next provider answers.
        /// </summary>
        Task<object> HandleAsync(IContent content, ThumbnailType thumbnailType, CancellationToken token);
    }
}

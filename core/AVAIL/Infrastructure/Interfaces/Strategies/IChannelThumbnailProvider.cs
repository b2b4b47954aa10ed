using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;

namespace AVAIL.Infrastructure.Interfaces.Strategies
{
    /// <summary>
    /// A link of the chain that finds a channel's preview image.
    /// </summary>
    public interface IChannelThumbnailProvider
    {
        Task<object> HandleAsync(IChannel channel, CancellationToken token);
    }
}

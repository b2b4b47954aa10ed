using System.Threading;
using System.Threading.Tasks;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Creates and reads shareable links.
    /// </summary>
    public interface ILinkService
    {
        Task<string> CreateLinkAsync(ILink link, CancellationToken ct = default);

        Task<ILink> GetLinkAsync(string id, CancellationToken ct = default);
    }
}

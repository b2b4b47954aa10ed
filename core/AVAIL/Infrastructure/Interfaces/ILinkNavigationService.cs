using System.Threading.Tasks;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Hands out the link stored for navigation.
    /// </summary>
    public interface ILinkNavigationService
    {
        Task<ILink> Get();
    }
}

using System.Threading;
using System.Threading.Tasks;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Local settings: paths known to be bad, and the plan's download location.
    /// </summary>
    public interface ISettingsService
    {
        void AddBadPath(string path);

        bool IsBadPath(string path);

        void MarkPathAsGood(string path);

        Task<string> GetPlanDownloadLocationAsync(CancellationToken ct = default(CancellationToken));

        Task<IPlan> SavePlanDownloadLocationAsync(string downloadLocation, CancellationToken ct = default(CancellationToken));
    }
}

using AVAIL.Infrastructure;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Where a cloud job uploads to.
    /// </summary>
    public interface IJobContext
    {
        JobContexts JobContextType { get; }
    }
}

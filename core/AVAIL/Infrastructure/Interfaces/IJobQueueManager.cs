using AVAIL.Infrastructure;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Queues cloud jobs and reports their status.
    /// </summary>
    public interface IJobQueueManager
    {
        bool IsInitialized { get; }

        void Init();

        void PushJobToQueue(IUploadItem job);

        void PostJobStatus(IUploadItem job, IndexJobStatusEnum status, string message);
    }
}

using System.Collections.Concurrent;
using System.Threading;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Scanning
{
    /// <summary>
    /// The scan jobs waiting for the consumer, in the order they were queued.
    /// </summary>
    public class ScanJobQueue
    {
        private readonly BlockingCollection<IScanJob> mJobs = new BlockingCollection<IScanJob>();

        public void Enqueue(IScanJob job)
        {
            mJobs.Add(job);
        }

        public void ClearQueue()
        {
            while (mJobs.TryTake(out _))
            {
            }
        }

        /// <summary>
        /// Waits for the next job; false when the token is cancelled first.
        /// </summary>
        internal bool TryDequeue(out IScanJob job, CancellationToken token)
        {
            try
            {
                job = mJobs.Take(token);
                return true;
            }
            catch (System.OperationCanceledException)
            {
                job = null;
                return false;
            }
        }
    }
}

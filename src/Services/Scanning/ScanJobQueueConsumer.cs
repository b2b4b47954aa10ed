/*
 * Start makes a cancellation token and a background thread running Consume. Consume blocks on the
 * queue and runs each job through one shared ScanExecute. It catches and logs a failing job, so
 * the loop goes on with the next one. Shutdown cancels the token, which ends the blocking wait,
 * and then waits for the thread.
 */
using System;
using System.Threading;
using AVAIL.Infrastructure.Interfaces;
using Common.Logging;

namespace Hydrogen.Net.Services.Scanning
{
    /// <summary>
    /// Runs the queued scan jobs one at a time on a background thread.
    /// </summary>
    public class ScanJobQueueConsumer
    {
        private static readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");
        private readonly ScanJobQueue mQueue;
        private readonly ScanExecute mExecute;
        private CancellationTokenSource mCancellation;
        private Thread mThread;

        public ScanJobQueueConsumer(ScanJobQueue queue, IIndexContentService indexContentService, IContentService contentService, ScanService scanService)
        {
            mQueue = queue;
            mExecute = new ScanExecute(indexContentService, contentService, scanService);
        }

        public void Start()
        {
            mCancellation = new CancellationTokenSource();
            // A background thread does not keep the process alive if Shutdown is never called.
            mThread = new Thread(Consume) { Name = "ScanJobQueueConsumer Thread", IsBackground = true };
            mThread.Start();
        }

        public void Shutdown()
        {
            mCancellation?.Cancel();
            // A job already running is not interrupted. Join gives up after 5000 ms even if that
            // job is still executing.
            mThread?.Join(5000);
        }

        private void Consume()
        {
            // Requires Start first, since mCancellation is created there. The loop ends only when
            // TryDequeue reports cancellation.
            while (mQueue.TryDequeue(out var job, mCancellation.Token))
            {
                try
                {
                    mExecute.Execute(job);
                }
                catch (Exception ex)
                {
                    LOG.Error("Scan job failed for " + job.LocationToScan, ex);
                }
            }
        }
    }
}

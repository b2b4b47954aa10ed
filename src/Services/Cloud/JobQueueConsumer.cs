/*
 * Runs background worker threads that take jobs from a JobQueue and execute them through
 * JobExecuteContext. After a successful run each job's temp directory is deleted, and failures are
 * passed to the job's error handler. mRunning starts from the queue's IsInitialized value and
 * Shutdown clears it. Workers poll with a one-second receive timeout, so they see the cleared flag
 * at the next check. Start and Shutdown both do nothing when the queue failed to initialize.
 */
using Common.Logging;
using AVAIL.Infrastructure.Interfaces;
using System;
using System.Messaging;
using System.Threading;
using System.IO;

namespace Hydrogen.Net.Services.Cloud
{
    public class JobQueueConsumer
    {
        /// <summary>
        /// With a value of 1, exactly one worker thread is created.
        /// </summary>
        private const int MAX_WORKERS = 1; // maximum number of consumer tasks
        private const int WORKER_JOIN_TIMEOUT = 5000; // 5 seconds

        protected static ILog LOG = LogManager.GetLogger("Hydrogen.Net");

        private bool mRunning;              // status
        private JobQueue mWorkQueue;             // cola de trabajo
        private JobExecuteContext mContext;             // contexto de ejecución

        private Thread[] mWorkers;            // trabajadores
        private readonly object mLocker = new object();

        public JobQueueConsumer(JobQueue workQueue)
        {
            mWorkQueue = workQueue;
            // A queue that failed to initialize leaves mRunning false, so even a started loop
            // would exit at once.
            mRunning = mWorkQueue.IsInitialized;
            mWorkers = new Thread[MAX_WORKERS];
            mContext = new JobExecuteContext();
        }

        public void Shutdown()
        {
            mRunning = false;
            if (mWorkQueue.IsInitialized)
            {
                // despierta a todos los threads 
                lock (mLocker)
                {
                    Monitor.Pulse(mLocker);
                }
                // espera a que todos mueran
                foreach (Thread t in mWorkers)
                {
                    try
                    {
                        // Waits up to 5 s per worker; a background thread still running after that
                        // does not keep the process alive.
                        t.Join(WORKER_JOIN_TIMEOUT);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public void Start()
        {
            if (mWorkQueue.IsInitialized)
            {
                for (int i = 0; i < MAX_WORKERS; i++)
                {
                    // A worker started by an earlier call keeps consuming; no second one is added.
                    if (mWorkers[i] != null)
                    {
                        continue;
                    }
                    // IsBackground lets the process exit without waiting for this thread.
                    Thread thWorker = new Thread(Consume)
                    {
                        Name = string.Format("IndexWorker{0} Thread", i),
                        IsBackground = true
                    };
                    mWorkers[i] = thWorker;
                    mWorkers[i].Start();
                }
            }
        }

        public Message[] PeekQueueItems()
        {
            return mWorkQueue.PeekQueueMessages();
        }

        /// <summary>
        /// Being async void, the loop continues after each awaited job on whatever thread resumes
        /// it, and exceptions that escape the outer catch are not returned to a caller.
        /// </summary>
        private async void Consume()
        {
            while (mRunning)
            {
                IUploadItem job = null;

                try
                {
                    // TryDequeue returns false both on timeout and on any receive error, so the
                    // loop simply polls again.
                    if (mWorkQueue.TryDequeue(out job, 1000))
                    {
                        await mContext.ExecuteAsync(job);

                        try
                        {
                            // The temp directory is removed only after ProcessJob succeeds. Errors
                            // while deleting are swallowed so they do not reach the error handler.
                            if (Directory.Exists(job.TempPath))
                            {
                                Directory.Delete(job.TempPath, true);
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception e)
                {
                    LOG.Error(e.Message);

                    // job is null when the dequeue itself failed, so there is nothing to hand the
                    // error to. A failure of the error handling is logged too, so this loop goes on.
                    if (job != null)
                    {
                        try
                        {
                            await mContext.ExecuteErrorHandlingAsync(job, e);
                        }
                        catch (Exception handlingError)
                        {
                            LOG.Error(handlingError.Message);
                        }
                    }
                }

                // Clears the reference so a job from this pass is not seen by the next one.
                job = null;
            }
        }
    }
}

/*
 * Computes SHA-256 hashes of files in the background and reports them through IContentService,
 * with a SQLite job table as the work queue. AddToHashJobBuffer buffers locations in memory, and
 * the BufferQueue writes them in batches through HashJobRepository.InsertJobs. A background thread
 * polls the table every ten seconds, marks inactive jobs active and hashes them. On success or a
 * missing file the job is deleted; on any other error its location is queued again. Start must
 * come before AddToHashJobBuffer and Stop, since it creates the buffer and the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Common.Logging;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.DataAccess.Sqlite;
using AVAIL.Infrastructure.Collections;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services
{
    public class HashingService : AServiceBase
    {
        /// <summary>
        /// In milliseconds. It is passed to the BufferQueue and is also the longest time Stop waits
        /// for the worker.
        /// </summary>
        private const int WORKER_JOIN_TIMEOUT = 5000;
        private IContentService ContentService { get; set; }
        /// <summary>
        /// Static, so every HashingService instance shares one SqliteClient, created by the first
        /// constructor call.
        /// </summary>
        private static SqliteClient _sqliteClient;
        private static readonly ILog HashingLOG = LogManager.GetLogger("HashingLog");
        private Thread mProcessingThread;
        /// <summary>
        /// The worker checks this only at the top of each loop, so after Stop it exits once its
        /// current batch and ten-second sleep finish.
        /// </summary>
        private bool mRunning;

        public virtual SqliteClient SqliteClient
        {
            get { return _sqliteClient; }
        }

        private BufferQueue<HashJob> HashJobInsertQueue { get; set; }
        private readonly string dbPath = $@"{Environment.GetEnvironmentVariable("PROGRAMDATA")}Avail\DefferedHashing.db";

        public HashingService(
            IContentService contentService)
        {
            ContentService = contentService;

            if (_sqliteClient == null)
            {
                _sqliteClient = new SqliteClient();
            }
        }

        public void Start()
        {
            // InsertJobs is given as the buffer's write action, so buffered jobs reach the
            // database only through it.
            HashJobInsertQueue = new BufferQueue<HashJob>(
                100, WORKER_JOIN_TIMEOUT, SqliteClient.HashJobRepository.InsertJobs);

            mRunning = true;
            mProcessingThread = new Thread(RetrieveAndProcessHashJobs);
            mProcessingThread.Name = "CotentHashProcessingWorker{0} Thread";
            mProcessingThread.IsBackground = true;

            // Runs on the caller's thread before the worker starts, so Start blocks until the
            // leftover active jobs are hashed.
            PerformHashJobsHandshake(); //Potential process locks, previous instance crash/end early

            mProcessingThread.Start();
        }

        public void Stop()
        {
            mRunning = false;
            // Flush writes the pending locations to the table before the worker is joined.
            HashJobInsertQueue.Flush();
            // Waits at most 5000 ms while the worker may sleep for 10000 ms. As a background
            // thread, the worker does not keep the process alive.
            mProcessingThread.Join(WORKER_JOIN_TIMEOUT);
        }

        public void AddToHashJobBuffer(string location)
        {
            HashJobInsertQueue.Enqueue(new HashJob
            {
                Location = location,
                InProcess = false
            });
        }

        private void ProcessHashJobs(IEnumerable<HashJob> hashJobs)
        {
            foreach (HashJob hashJob in hashJobs)
            {
                Hash(hashJob);
            }
        }

        private void RetrieveAndProcessHashJobs()
        {
            while (mRunning)
            {
                // Jobs are marked active before hashing, so a run that ends mid-batch leaves them
                // active for the next Start's handshake.
                var jobs = SqliteClient.HashJobRepository.GetInactiveHashJobs();

                foreach (var job in jobs)
                {
                    SqliteClient.HashJobRepository.SetJobAsActive(job);
                }

                if (jobs.Count() > 0)
                {
                    HashingLOG.DebugFormat("-- Retrieved {0} HashJobs", jobs.Count());
                    ProcessHashJobs(jobs);
                }

                Thread.Sleep(10000);
            }
        }

        private void Hash(HashJob job)
        {
            try
            {
                HashingLOG.DebugFormat("-- Hashing file {0}...", job.Location);

                var hash = "";
                using (var fileStream = new FileInfo(job.Location).OpenRead())
                using (var sha256 = SHA256.Create())
                {
                    // The stored hash is the Base64 text of the 32-byte digest, always 44
                    // characters ending in one '='.
                    hash = Convert.ToBase64String(sha256.ComputeHash(fileStream));
                }
                // The content update is started but not awaited, so the job row is deleted right
                // away whatever that update's outcome.
                ContentService.UpdateContentHashAsync(job.Location, hash);
                SqliteClient.HashJobRepository.DeleteJob(job);

                HashingLOG.DebugFormat("-- Hashing complete {0}.", job.Location);
            }
            catch (FileNotFoundException ex)
            {
                // A missing file can never be hashed, so its job is dropped instead of retried.
                SqliteClient.HashJobRepository.DeleteJob(job);
                HashingLOG.Error(ex.Message);
                HashingLOG.ErrorFormat("-- File Not Found, deleting Hash Job '{0}'", job.Location);
            }
            catch (Exception ex)
            {
                HashingLOG.Error(ex.Message);
                // Any other failure goes back through the buffer as a new inactive job.
                AddToHashJobBuffer(job.Location);
                HashingLOG.Debug("Requeued hash job for processing...");
            }
        }

        /// <summary>
        /// Runs again while a fetch returns at least GetLimit jobs, treating a full page as a sign
        /// that more remain. With a limit of 100, fetches of 100 and then 37 jobs mean two rounds.
        /// </summary>
        private void PerformHashJobsHandshake()
        {
            HashingLOG.Debug("- Performing hash jobs handshake (retrieving abandoned in process jobs for processing)...");
            IEnumerable<HashJob> jobs;
            do
            {
                jobs = SqliteClient.HashJobRepository.GetActiveHashJobs();
                HashingLOG.DebugFormat("-- Retrieved {0} jobs...", jobs.Count());
                ProcessHashJobs(jobs);
            } while (jobs.Count() >= SqliteClient.HashJobRepository.GetLimit);
            HashingLOG.DebugFormat("- Finished handshake...");
        }
    }
}

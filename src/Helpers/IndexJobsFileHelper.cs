using System;
using System.Collections.Generic;
using System.IO;
using AVAIL.Infrastructure.Interfaces;
using Common.Logging;
using Hydrogen.Net.Services.Indexing;
using Newtonsoft.Json;

namespace Hydrogen.Net.Helpers
{
    /// <summary>
    /// Keeps the index jobs not yet done in a JSON file (AVAIL\IndexJobs.json under the local
    /// application data folder), so they run again after a restart. Calls come from the service,
    /// the worker thread and shutdown, so each one holds a lock for its whole read and write.
    /// </summary>
    public static class IndexJobsFileHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");
        private static readonly object mLock = new object();

        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AVAIL", "IndexJobs.json"); }
        }

        /// <summary>
        /// Appends the job to the pending jobs.
        /// </summary>
        public static void Add(IIndexJob job)
        {
            lock (mLock)
            {
                var state = ReadState();
                state.PendingIndexJobs.Add(job);
                WriteState(state);
            }
        }

        /// <summary>
        /// Drops the job from both the remaining job and the pending jobs.
        /// </summary>
        public static void Remove(Guid jobId)
        {
            lock (mLock)
            {
                var state = ReadState();
                if (state.RemainingIndexJob != null && state.RemainingIndexJob.ID == jobId)
                {
                    state.RemainingIndexJob = null;
                }

                state.PendingIndexJobs.RemoveAll(job => job != null && job.ID == jobId);
                WriteState(state);
            }
        }

        public static void Write(IndexJobState state)
        {
            lock (mLock)
            {
                WriteState(state);
            }
        }

        /// <summary>
        /// Never null: a missing or unreadable file gives an empty state.
        /// </summary>
        public static IndexJobState Read()
        {
            lock (mLock)
            {
                return ReadState();
            }
        }

        private static IndexJobState ReadState()
        {
            IndexJobState state = null;
            try
            {
                if (File.Exists(FilePath))
                {
                    state = JsonConvert.DeserializeObject<IndexJobState>(File.ReadAllText(FilePath));
                }
            }
            catch (Exception ex)
            {
                LOG.Warn("The index jobs file could not be read; it is started afresh.", ex);
            }

            state = state ?? new IndexJobState();
            state.PendingIndexJobs = state.PendingIndexJobs ?? new List<IIndexJob>();
            state.PendingIndexJobs.RemoveAll(job => job == null);
            return state;
        }

        private static void WriteState(IndexJobState state)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(state, Formatting.Indented));
            }
            catch (Exception ex)
            {
                LOG.Error("The index jobs file could not be written.", ex);
            }
        }
    }
}

// Stand-in for the data-sync library Priravio.Sync and its back end: an IDataSync that keeps every posted change in
// memory (DataSyncStore.Changes). DataSyncStore.Current is the process-wide instance the application posts to.
using System;
using System.Collections.Generic;
using Priravio.Sync.DataStore.RefData;

namespace Priravio.Sync
{
    /// <summary>
    /// One change set as it was posted.
    /// </summary>
    public class PostedChange
    {
        public string AgentId { get; set; }

        public string UserId { get; set; }

        public Guid ObjectId { get; set; }

        public Dictionary<string, string> Changes { get; set; }

        public ActionType Action { get; set; }
    }

    public class DataSyncStore : IDataSync
    {
        private readonly List<PostedChange> mChanges = new List<PostedChange>();

        /// <summary>
        /// The process-wide data-sync store.
        /// </summary>
        public static DataSyncStore Current { get; } = new DataSyncStore();

        /// <summary>
        /// The posted changes, oldest first (a copy).
        /// </summary>
        public List<PostedChange> Changes
        {
            get
            {
                lock (mChanges)
                {
                    return new List<PostedChange>(mChanges);
                }
            }
        }

        public void PostChanges(string agentId, string userId, Guid objectId, int sourceVersion, Dictionary<string, string> changes, ActionType actionType)
        {
            if (string.IsNullOrEmpty(agentId))
            {
                throw new ArgumentException("An agent id is required.", nameof(agentId));
            }
            if (changes == null)
            {
                throw new ArgumentNullException(nameof(changes));
            }

            PostedChange change = new PostedChange
            {
                AgentId = agentId,
                UserId = userId,
                ObjectId = objectId,
                Changes = new Dictionary<string, string>(changes),
                Action = actionType
            };

            lock (mChanges)
            {
                mChanges.Add(change);
            }
        }
    }
}

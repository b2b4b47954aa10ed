using System;
using System.Collections.Generic;

using Priravio.Sync.DataStore.RefData;

namespace Hydrogen.Net.Synchronization.Strategy
{
    /// <summary>
    /// A post strategy for adding an entity
    /// </summary>
    public sealed class PostCreateStrategy : DataSyncStrategy
    {
        /// <summary>
        /// Posts a data change to the DataSync API for portability across other clients.
        /// </summary>
        /// <param name="agentId">The 'known' AgentId of the client app or service requesting a sync operation.</param>
        /// <param name="userId">The Priravio user id whose data is going to be modified.</param>
        /// <param name="objectId">The object Id that is associated with the entity to be modified.</param>
        /// <param name="sourceVersion">The version that of the base entity in its original state.</param>
        /// <param name="changes">A dictionary of properties that are to be exchanged</param>
        public override void PerformPost(
                string agentId,
                string userId,
                Guid objectId,
                int sourceVersion,
                Dictionary<string, string> changes
               )
        {
            // Arguments pass through unchanged, so any check on ids, version or the changes
            // dictionary happens inside PostChanges. ActionType.Create is the only thing that sets
            // this strategy apart from the delete and update ones.
            DataSync.PostChanges(agentId,
                userId,
                objectId,
                sourceVersion,
                changes,
                ActionType.Create);
        }
    }
}

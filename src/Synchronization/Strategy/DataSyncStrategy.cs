using System;
using System.Collections.Generic;
using Priravio.Sync;

namespace Hydrogen.Net.Synchronization.Strategy
{
    /// <summary>
    /// An abstract base class representing different types of data synchronization actions.
    /// The specific strategy type will be determined by the concrete implementation and the type of
    /// WorkUnit executed.
    /// </summary>
    public abstract class DataSyncStrategy : IPostStrategy
    {
        /// <summary>
        /// DataSync is read from DataSyncStore.Current once, when the strategy object is
        /// constructed. The private setter means that instance is kept for every later post, even
        /// if the store's current instance changes afterwards.
        /// </summary>
        public IDataSync DataSync { get; private set;} = DataSyncStore.Current;

        /// <summary>
        /// Posts a data change to the DataSync API for portability across other clients.
        /// </summary>
        /// <param name="agentId">The 'known' AgentId of the client app or service requesting a sync operation.</param>
        /// <param name="userId">The Priravio user id whose data is going to be modified.</param>
        /// <param name="objectId">The object Id that is associated with the entity to be modified.</param>
        /// <param name="sourceVersion">The version that of the base entity in its original state.</param>
        /// <param name="changes">A dictionary of properties that are to be exchanged</param>
        public abstract void PerformPost(
                string agentId,
                string userId,
                Guid objectId,
                int sourceVersion,
                Dictionary<string, string> changes);
    }
}

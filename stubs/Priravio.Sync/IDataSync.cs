// Stand-in for the data-sync library Priravio.Sync: the client interface of the data-sync back end.
using System;
using System.Collections.Generic;
using Priravio.Sync.DataStore.RefData;

namespace Priravio.Sync
{
    /// <summary>
    /// Sends one change set of one object of one user to the data-sync back end.
    /// </summary>
    public interface IDataSync
    {
        void PostChanges(string agentId, string userId, Guid objectId, int sourceVersion, Dictionary<string, string> changes, ActionType actionType);
    }
}

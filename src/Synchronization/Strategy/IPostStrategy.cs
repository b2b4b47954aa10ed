using System;
using System.Collections.Generic;

namespace Hydrogen.Net.Synchronization.Strategy
{
    /// <summary>
    /// Posts an entity's changes to the data-sync store as one kind of action.
    /// </summary>
    public interface IPostStrategy
    {
        void PerformPost(string agentId, string userId, Guid objectId, int sourceVersion, Dictionary<string, string> changes);
    }
}

using System;
using System.Collections.Generic;
using System.Threading;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Opens and closes synchronization sequences at the server.
    /// </summary>
    public interface ISynchronizationService
    {
        void BeginSequence(Guid sequenceId, Guid objectId, Type objectType, CancellationToken ct = new CancellationToken());

        void CompleteSequence(Guid sequenceId, Guid objectId, Type objectType);

        IList<ISynchronizationSequence> GetActiveSequences();
    }
}

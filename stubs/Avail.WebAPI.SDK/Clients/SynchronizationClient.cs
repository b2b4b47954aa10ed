// Stand-in for the content server's client library (Avail.WebAPI.SDK): synchronization sequences,
// recorded in the server stand-in's store.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Models;

namespace Avail.WebAPI.SDK.Clients
{
    public class SynchronizationClient : ClientBase
    {
        internal SynchronizationClient(AvailClient client) : base(client, "Synchronizations")
        {
        }

        /// <summary>
        /// Raised when the server reports a sequence's job finished. The stand-in does no work in
        /// the background, so it reports none.
        /// </summary>
        public event Action<ISynchronizationSequence> OnJobFinished;

        /// <summary>
        /// Records a sequence the caller begins (a new id); 409 when the object already has a
        /// sequence with this id.
        /// </summary>
        public Task<SynchronizationSequence> SaveAsync(SynchronizationSequence sequence, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                if (sequence == null)
                {
                    throw ServerErrors.BadRequest("No sequence given.");
                }

                if (d.SyncSequences.Any(s => s.SequenceId == sequence.SequenceId && s.ObjectId == sequence.ObjectId))
                {
                    throw ServerErrors.Conflict("Sequence " + sequence.SequenceId + " of object " + sequence.ObjectId + " exists already.");
                }

                var stored = Map.Copy(sequence);
                stored.Id = Guid.NewGuid();
                stored.AvailUserId = stored.AvailUserId ?? user.Id;
                d.SyncSequences.Add(stored);
                return Map.Copy(stored);
            }, ct);
        }
    }
}

using System;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// An open synchronization of one object.
    /// </summary>
    public interface ISynchronizationSequence
    {
        Guid ObjectId { get; }

        Guid SequenceId { get; }
    }
}

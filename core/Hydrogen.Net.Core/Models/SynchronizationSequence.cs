using System;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// An open synchronization of one object (e.g. a channel being indexed) by one user.
    /// </summary>
    public class SynchronizationSequence : ISynchronizationSequence
    {
        public Guid Id { get; set; }

        public Guid? AvailUserId { get; set; }

        public Guid SequenceId { get; set; }

        public Guid ObjectId { get; set; }

        /// <summary>
        /// Assembly-qualified type name of the object.
        /// </summary>
        public string ObjectType { get; set; }
    }
}

using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Core.Events
{
    /// <summary>
    /// Published when a synchronization sequence opens.
    /// </summary>
    public class ObjectBeginSynchronizingEvent : PubSubEvent<ISynchronizationSequence>
    {
    }

    /// <summary>
    /// Published when a synchronization sequence closes.
    /// </summary>
    public class ObjectEndSynchronizingEvent : PubSubEvent<ISynchronizationSequence>
    {
    }

    /// <summary>
    /// Published when no synchronization sequence is open any more.
    /// </summary>
    public class AllEndSynchronizingEvent : PubSubEvent
    {
    }
}

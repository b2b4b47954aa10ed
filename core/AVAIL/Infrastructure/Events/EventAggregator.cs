using System;
using System.Collections.Concurrent;

namespace AVAIL.Infrastructure.Events
{
    /// <summary>
    /// Process-wide registry of events: every call for the same event type returns the same
    /// instance, from any thread.
    /// </summary>
    public static class EventAggregator
    {
        private static readonly ConcurrentDictionary<Type, EventBase> mEvents = new ConcurrentDictionary<Type, EventBase>();

        public static TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
        {
            return (TEvent)mEvents.GetOrAdd(typeof(TEvent), t => new TEvent());
        }
    }
}

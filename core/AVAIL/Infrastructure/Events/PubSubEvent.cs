using System;
using System.Collections.Generic;

namespace AVAIL.Infrastructure.Events
{
    /// <summary>
    /// An event without payload. Subscribers are called in the order they subscribed, on the
    /// publishing thread.
    /// </summary>
    public class PubSubEvent : EventBase
    {
        private readonly List<Action> mSubscribers = new List<Action>();

        public void Subscribe(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            lock (mSubscribers)
            {
                mSubscribers.Add(action);
            }
        }

        public void Publish()
        {
            Action[] subscribers;
            lock (mSubscribers)
            {
                subscribers = mSubscribers.ToArray();
            }
            foreach (var subscriber in subscribers)
            {
                subscriber();
            }
        }
    }

    /// <summary>
    /// An event carrying a payload of type <typeparamref name="TPayload"/>. Subscribers are called
    /// in the order they subscribed, on the publishing thread.
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Action<TPayload>> mSubscribers = new List<Action<TPayload>>();

        public void Subscribe(Action<TPayload> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            lock (mSubscribers)
            {
                mSubscribers.Add(action);
            }
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] subscribers;
            lock (mSubscribers)
            {
                subscribers = mSubscribers.ToArray();
            }
            foreach (var subscriber in subscribers)
            {
                subscriber(payload);
            }
        }
    }
}

using System;
using System.Collections.Generic;

namespace Hydrogen.Net.Cache
{
    /// <summary>
    /// In-process caches of objects loaded from the server.
    /// </summary>
    public static class MemoryCache
    {
        /// <summary>
        /// Channels with their claims, keyed by the channel id as a string.
        /// </summary>
        public static MemoryCacheRegion Channels { get; } = new MemoryCacheRegion();
    }

    /// <summary>
    /// A thread-safe map of key to object.
    /// </summary>
    public class MemoryCacheRegion
    {
        private readonly Dictionary<string, object> mItems = new Dictionary<string, object>();

        /// <summary>
        /// Gives the value of the key when it is held as a T, else default(T) and false.
        /// </summary>
        public bool Get<T>(string key, out T value)
        {
            lock (mItems)
            {
                if (mItems.TryGetValue(key, out var item) && item is T found)
                {
                    value = found;
                    return true;
                }
            }

            value = default(T);
            return false;
        }

        public void Set(string key, object value)
        {
            lock (mItems)
            {
                mItems[key] = value;
            }
        }

        /// <summary>
        /// Runs the action on the cache's contents while no other caller can change them.
        /// </summary>
        public void Process(Action<IDictionary<string, object>> action)
        {
            lock (mItems)
            {
                action(mItems);
            }
        }
    }
}

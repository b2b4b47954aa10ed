using System;
using System.Collections.Generic;
using System.Threading;
using Common.Logging;

namespace AVAIL.Infrastructure.Collections
{
    /// <summary>
    /// Collects items and hands them to the flush action in batches: a full batch is flushed at
    /// once, a partial one when no batch has been flushed for the timeout.
    /// </summary>
    public class BufferQueue<T>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(BufferQueue<T>));

        private readonly int mBatchSize;
        private readonly int mTimeout;
        private readonly Action<IEnumerable<T>> mFlushAction;
        private readonly object mLocker = new object();
        private readonly object mFlushLocker = new object();
        private readonly Timer mTimer;
        private List<T> mItems = new List<T>();

        /// <param name="batchSize">Number of items that triggers an immediate flush.</param>
        /// <param name="timeout">Milliseconds after which a partial batch is flushed.</param>
        /// <param name="flushAction">Receives each batch.</param>
        public BufferQueue(int batchSize, int timeout, Action<IEnumerable<T>> flushAction)
        {
            if (batchSize < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(batchSize));
            }
            if (timeout < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }
            mBatchSize = batchSize;
            mTimeout = timeout;
            mFlushAction = flushAction ?? throw new ArgumentNullException(nameof(flushAction));
            mTimer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Enqueue(T item)
        {
            bool isFull;
            lock (mLocker)
            {
                mItems.Add(item);
                isFull = mItems.Count >= mBatchSize;
                if (!isFull && mItems.Count == 1)
                {
                    // The first item of a batch starts the clock for the partial flush.
                    mTimer.Change(mTimeout, Timeout.Infinite);
                }
            }
            if (isFull)
            {
                Flush();
            }
        }

        /// <summary>
        /// Hands every buffered item to the flush action, in batches of at most the batch size.
        /// </summary>
        public void Flush()
        {
            lock (mFlushLocker)
            {
                List<T> items;
                lock (mLocker)
                {
                    items = mItems;
                    mItems = new List<T>();
                    mTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
                for (int i = 0; i < items.Count; i += mBatchSize)
                {
                    mFlushAction(items.GetRange(i, Math.Min(mBatchSize, items.Count - i)));
                }
            }
        }

        private void OnTimer(object state)
        {
            try
            {
                Flush();
            }
            catch (Exception ex)
            {
                LOG.Error("Flushing the buffered items failed.", ex);
            }
        }
    }
}

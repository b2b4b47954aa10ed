using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Plugin.Document;
using AVAIL.WebAPI.SDK.Files;
using AVAIL.WebAPI.SDK.Utilities;
using Hydrogen.Net.Core.Events;
using Hydrogen.Net.Core.Events.ChannelEvents;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Core.Models.Analytics;
using Hydrogen.Net.Helpers;
using System.Net.Http;
 



namespace Hydrogen.Net.Services.Indexing
{
	/// <summary>
	/// A threadsafe dequeue for IndexJobs
	/// </summary>
	internal  class IndexJobQueue
	{
		/// <summary>
		/// The queue instance.
		/// </summary>
		private ConcurrentQueue<IIndexJob> mWorkQueue;
		private IndexContentService mIndexService;
		public int Count
		{
			get { return mWorkQueue.Count; }
		}
		public bool IsEmpty
		{
			get { return mWorkQueue.IsEmpty; }
		}

		public IndexJobQueue(IndexContentService service) 
		{
			mIndexService = service;
			Init();
		}

		void Init()
		{
			mWorkQueue = new ConcurrentQueue<IIndexJob>();
		}
		/// <summary>
		/// The notify method to invoke when new data enters the queue
		/// </summary>
		public Action NotifyMethod { get; set; }
		/// <summary>
		/// Enqueues the specified message onto the queue.
		/// </summary>
		/// <param name="message">The message.</param>
		/// 
		public void Enqueue(IIndexJob message)
		{
			mWorkQueue.Enqueue(message);
			// NotifyMethod must be set before the first Enqueue, otherwise this throws.
			NotifyMethod();  
		}
		/// <summary>
		/// Attempts to remove and return the object at the beginning of the concurrent queue.
		/// </summary>
		/// <param name="message">When this method returns, if the operation was successful, message contains the object removed. If no object was available to be removed, the value is unspecified.</param>
		/// <returns>
		/// true if an element was removed and returned from the beginning of the if an element was removed and returned successfully; otherwise, false.
		/// </returns>
		public bool TryDequeue(out IIndexJob message)
		{
			// Jobs stay queued while logged out; returning false makes the worker sleep until the
			// next poke.
			if (string.IsNullOrEmpty(ApplicationContext.LocalCredentials.AccessToken))
			{
				// pending index jobs may be cached without a user logged in, so
				// make sure no pending index jobs are processed without a user access token
				message = null;
				return false;
			}
			return mWorkQueue.TryDequeue(out message);
		}

		/// <summary>
		/// Flushes this instance.
		/// This is used when flushing the queue of jobs to the job cache file.
		/// This will queue jobs to the file system for recovery.
		/// </summary>
		/// <returns></returns>
		public IEnumerable<IIndexJob> Flush()
		{
			// Drains by dequeuing, so the queue is empty afterwards; jobs enqueued concurrently
			// may or may not be included.
			var jobList = new List<IIndexJob>();
			while (true)
			{
				IIndexJob job;
				if (!mWorkQueue.TryDequeue(out job))
					break;
				jobList.Add(job);
				
			}

			return jobList;
		}
	}
}

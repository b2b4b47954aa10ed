#region Using Statements

using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Plugin.Document;
using AVAIL.WebAPI.SDK.Files;
using AVAIL.WebAPI.SDK.Utilities;
using Hydrogen.Net.Core.Events;
using Hydrogen.Net.Core.Events.ChannelEvents;
using Hydrogen.Net.Core.Extensions;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


#endregion

namespace Hydrogen.Net.Services.Indexing
{
	/// <summary>
	/// The class is responsible for processing items on the work queue. 
	/// Internally it uses a configurable number of Threads to handle this
	/// work.
	/// Each worker sits in a loop and checks the work queue.
	/// </summary>
	internal  class IndexJobQueueConsumer
	{
		#region Fields

		/// <summary>
		/// The object to lock on
		/// </summary>
		private readonly object mLocker = new object();
		/// <summary>
		/// The index service
		/// </summary>
		private readonly IndexContentService mIndexService;
		/// <summary>
		/// A flag to indicate the status of the workers.
		/// </summary>
		private bool mIsRunning = false;
		/// <summary>
		/// Set by a poke and cleared by the worker, so a poke sent while the worker is not waiting
		/// is not lost.
		/// </summary>
		private bool mPoked = false;
		
		/// <summary>
		/// The work queue
		/// </summary>
		private readonly IndexJobQueue mWorkQueue;
		/// <summary>
		/// The context instance
		/// </summary>
		private readonly IndexExecuteContext mContext;
		#endregion

		/// <summary>
		/// An array of worker threads
		/// </summary>
		private readonly Thread[] mWorkers;
		/// <summary>
		/// The max worker queue consumers
		/// </summary>
		private const  int MAX_WORKERS = 1;
		/// <summary>
		/// The worker join timeout
		/// </summary>
		private const int WORKER_JOIN_TIMEOUT = 5000;
		/// <summary>
		/// The ids of the cancelled jobs; added to on a caller's thread while the worker reads it.
		/// </summary>
		private static ConcurrentBag<Guid> _cancelledJobs = new ConcurrentBag<Guid>();

		#region Events

		#region StatusChanged

		/// <summary>
		/// The delegate handler for the event StatusChanged's (signature).
		/// </summary>
		public delegate void StatusChangedHandler(IndexStatusChangeEventArgs args);
		/// <summary>
		/// Event that occurs when StatusChanged.
		/// </summary>
		public event StatusChangedHandler StatusChanged;

		#endregion
		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="IndexJobQueueConsumer" /> class.
		/// </summary>
		/// <param name="service">The service.</param>
		/// <param name="workQueue">The work queue.</param>
		public IndexJobQueueConsumer(IndexContentService service, IndexJobQueue workQueue)
		{
			mIndexService = service;
			mWorkQueue = workQueue;
			// the work queue needs a notify method to invoke when new data is enqueued
			mWorkQueue.NotifyMethod = new Action(Poke);
			// Set before Start so the worker loop runs on its first check.
			mIsRunning = true;
			// create space for our worker threads
			mWorkers = new Thread[MAX_WORKERS];
			// create a context for this worker
			mContext = new IndexExecuteContext(mIndexService);
			mContext.StatusChanged += NotifyStatusChanged;
			
		}

		/// <summary>
		/// Starts this worker instance.
		/// </summary>
		public void Start()
		{
			// start the worker treads
			// this functions like the PLINQ library, - where there are X number of
			// threads (processors) available for execution, each worker is given work to do,
			// the worker grabs an item off the queue, performs the work in it's context and
			// then returns to grab the next item off the queue
			for (int i = 0; i < MAX_WORKERS; i++)
			{
				// create the worker
				var worker = new Thread(Consume);
				worker.Name = string.Format("IndexWorker{0} Thread", i);
				// Background so a worker blocked in Wait does not keep the process alive.
				worker.IsBackground = true;
				mWorkers[i] = worker;
				mWorkers[i].Start();
			}
		} // End of the Start method

		/// <summary>
		/// Wakes a waiting worker so it checks the queue again.
		/// </summary>
		public void Poke()
		{
			// pulse the worker to start processing the next item in the queue
			lock (mLocker)
			{
				// Pulse wakes only a thread already waiting; a poke sent while the worker is not
				// waiting is kept in mPoked, so the worker rechecks the queue instead of waiting.
				mPoked = true;
				Monitor.Pulse(mLocker);
			}
		}

		/// <summary>
		/// Shuts down this workers.
		/// </summary>
		public void Shutdown()
		{
			// we are no longer running
			mIsRunning = false;
			// lock our locker object
			lock (mLocker)
			{
				// tell everyone to wakeup and smell the flowers
				Monitor.Pulse(mLocker);
			}

			// wait for them to wakeup
			foreach (var worker in mWorkers)
			{
				try
				{
					// Waits at most 5 seconds; a longer job keeps running while its state is
					// cached.
					worker.Join(WORKER_JOIN_TIMEOUT);
				}
				catch
				{

				}
			}

		}

		public IIndexJob GetCurrentJob()
		{
			return mContext.GetRemainingIndexJob();
		}

		public bool IsJobProcessing { get; set; }

		#region Private/Internal Methods
		/// <summary>
		/// Cancels the specified job.
		/// </summary>
		/// <param name="jobId">The job id.</param>
		public  void CancelJob(Guid jobId)
		{
			mContext.CancelJob(jobId);
			// Recorded so a cancelled job still in the queue is skipped when dequeued.
			_cancelledJobs.Add(jobId);
			IndexJobsFileHelper.Remove(jobId);

		}
		/// <summary>
		/// This is the workload function for each worker,
		/// 
		/// </summary>
		private void Consume()
		{
			while (mIsRunning)
			{
				IIndexJob job;
				// see if there is anything to do and this worker is lucky enough to grab it
				// this allows the worker to look into the queue w/o being blocked, rather than
				// using the Dequeue method, which blocks until data is available
				if (mWorkQueue.TryDequeue(out job))
				{
					// Read by CachePendingJobs on another thread to decide whether a job is
					// running.
					IsJobProcessing = true;
					//if the job has been cancelled, don't execute - just ignore
					if (!_cancelledJobs.Any(x => x == job.ID))
					{
						mContext.Execute(job);
					}

					// Removed from the cache whether it ran, failed or was skipped as cancelled.
					IndexJobsFileHelper.Remove(job.ID);
					
					IsJobProcessing = false;
				}
				else
				{
					// the worker did not have any luck grabbing any data off the queue,
					// so put it to sleep until someone invokes the Pulse or Poke methods
					// and waits to be woken up
					// This is a nice way to reduce CPU cycles and still have workers ready
					// to work when someone enqueues data on the queue
					lock (mLocker)
					{
						// A poke or shutdown that came after the failed dequeue ends the wait at once.
						while (!mPoked && mIsRunning)
						{
							Monitor.Wait(mLocker);
						}
						mPoked = false;
					}

				}
			}
		} // End of the Consume method

		private void NotifyStatusChanged(IndexStatusChangeEventArgs args)
		{
			if (StatusChanged != null)
			{
				StatusChanged(args);
			}
		} // End of the NotifyStatusChanged method
		#endregion
	}
}

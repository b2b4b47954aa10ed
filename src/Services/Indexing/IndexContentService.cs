#region Using Statements

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Events;
using AvailAnalytics.Activities;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.WebAPI.SDK.Files;
using AVAIL.WebAPI.SDK.Utilities;
using Hydrogen.Net.Core.Events;
using Hydrogen.Net.Core.Events.ChannelEvents;
using Hydrogen.Net.Core.Extensions;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Core.Models.Analytics;
using Hydrogen.Net.Core.Providers.Interfaces;
using Hydrogen.Net.Helpers;
using System.Threading.Tasks.Dataflow;
using Hydrogen.Net.Services.Indexing.Pipeline;
using Common.Logging;
using Common.Logging.Simple;
using AVAIL.Infrastructure.Interfaces.Strategies;

#endregion
namespace Hydrogen.Net.Services.Indexing
{
	/// <summary>
	/// Service component responsible for queuing index jobs and 
	/// add content to channels.
	/// </summary>
	public class IndexContentService : AServiceBase, IIndexContentService
	{

		#region Fields

		/// <summary>
		/// The queue of index jobs
		/// </summary>
		private IndexJobQueue mWorkQueue;
		/// <summary>
		/// The consumer processing the queue
		/// </summary>
		private IndexJobQueueConsumer mQueueConsumer;
		/// <summary>
		/// The current index status
		/// </summary>
		private IndexServiceStatusEnum mCurrentStatus;

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="IndexContentService"/> class.
		/// </summary>
		/// <param name="loginService">The login service.</param>
		/// <param name="channelService">The channel service.</param>
		public IndexContentService(ILoginService loginService, IChannelService channelService, ISynchronizationService synchronizationService, IAnalyticsService analyticsService, IAddinService addinService)
			: base(loginService)
		{
			ChannelService = channelService;
			SynchronizationService = synchronizationService;
			AnalyticsService = analyticsService;
			AddinService = addinService;
			Initialize();
		}

		#endregion
		private void Initialize()
		{
			EventAggregator.GetEvent<ApplicationExitingEvent>().Subscribe(OnShutdown);
			EventAggregator.GetEvent<AuthenticationStatusChangeEvent>().Subscribe(this.OnAuthenticationStatusChange);
			EventAggregator.GetEvent<CancelIndexJobEvent>().Subscribe(this.OnCancelJob);
			// Create a new queue of index jobs
			mWorkQueue = new IndexJobQueue(this);
			// create a new consumer to process anything in the queue
			mQueueConsumer = new IndexJobQueueConsumer(this, mWorkQueue);
			mQueueConsumer.StatusChanged += StatusChanged;
			mQueueConsumer.Start();
			// Runs after Start so restored jobs are enqueued into a queue whose NotifyMethod is
			// set and whose worker is already waiting to be pulsed.
			CheckJobCache();
		}
		public void ProcessIndexJob(IIndexJob job)
		{
			// The sync sequence must exist first: it assigns job.SequenceId, which the worker
			// later uses to begin and complete the sequence.
			this.OnQueueJob(job);
			this.mWorkQueue.Enqueue(job);
			//update the job cache file
			IndexJobsFileHelper.Add(job);
			var status = new IndexStatusChangeEventArgs(job);
			StatusChanged(status);
		}

		public Dictionary<string,int> GetFileTypes(List<string> itemsToScan)
		{
			var crawler = new PipelineDirectoryCrawler();
			// Items are sent in parallel, so the crawler receives them in no fixed order.
			Parallel.ForEach(itemsToScan,(item) =>
			{
				crawler.SendAsync(item).Wait();
			});
			
			// Crawled items are discarded; only the extension counts gathered on the way are
			// wanted.
			crawler.LinkTo(DataflowBlock.NullTarget<IndexPipelineItem<FileInfo, DirectoryInfo>>());
			crawler.Complete();
			crawler.AccumulatorCompletion.Wait();
			
			// A copy is returned so the caller does not share the crawler's own dictionary.
			return new Dictionary<string, int>(crawler.Extensions);
		}
		private void OnQueueJob(IIndexJob job)
		{
			// first create the new sync sequence
			var model = new SynchronizationSequence
			{
				AvailUserId = ApplicationContext.LocalCredentials.AvailUserId,
				SequenceId = Guid.NewGuid(),
				ObjectId = job.DestinationChannel.Id,
				ObjectType = string.Format("{0}, {1}", job.DestinationChannel.GetType(), job.DestinationChannel.GetType().Assembly.GetName().Name),
			};
			job.SequenceId = model.SequenceId;
			// announce we are starting
			EventAggregator.GetEvent<ObjectBeginSynchronizingEvent>().Publish(model);
		}
		private void OnShutdown(ApplicationExitingEventArgs arg)
		{
			// The worker is stopped first so the current job and the queue are not changing while
			// they are written to the cache file.
			this.mQueueConsumer.Shutdown();
			this.CachePendingJobs();
		}

		private void OnCancelJob(CancelIndexJobEventArgs args)
		{
			mQueueConsumer.CancelJob(args.JobId);
			
		}
		private void CachePendingJobs()
		{
			IIndexJob current = null;
			var pending = new List<IIndexJob>();
			// Only a job still running is saved as the remaining job; GetCurrentJob returns null
			// when it has no unsent content.
			if (mQueueConsumer.IsJobProcessing)
			{
				current = mQueueConsumer.GetCurrentJob();
			}
			if (!this.mWorkQueue.IsEmpty)
			{
				// Flush empties the in-memory queue; after shutdown these jobs exist only in the
				// cache file.
				pending = mWorkQueue.Flush().ToList();
				
			}
			var jobsState = new IndexJobState
			{
				RemainingIndexJob = current,
				PendingIndexJobs = pending
			};
			
			IndexJobsFileHelper.Write(jobsState);
		}
		private void CheckJobCache()
		{
			var jobsState = IndexJobsFileHelper.Read();
			if (jobsState.RemainingIndexJob != null)
			{
				// The interrupted job is enqueued before the pending ones so it runs first. Each
				// Enqueue pokes the worker, so jobs may start while this loop is still running.
				mWorkQueue.Enqueue(jobsState.RemainingIndexJob);
			}
			if (jobsState.PendingIndexJobs.Any())
			{
				foreach (var pendingJob in jobsState.PendingIndexJobs)
				{
					mWorkQueue.Enqueue(pendingJob);
					var status = new IndexStatusChangeEventArgs(pendingJob);
					StatusChanged(status);
				}
			}
		}

		/// <summary>
		/// Handles the StatusChanged Index Event
		/// </summary>
		/// <param name="args">The <see cref="IndexStatusChangeEventArgs"/> instance containing the event data.</param>
		
		private void StatusChanged(IndexStatusChangeEventArgs args)
		{

			// have we completed
			this.Status = args.IsComplete ? IndexServiceStatusEnum.Completed :
				IndexServiceStatusEnum.Busy;

			//translate this event into an index content event
			var indexStatus = new IndexJobStatus
			{
				JobID = args.JobID,
				JobStatus = args.IsComplete ? IndexJobStatusEnum.Completed : args.PercentComplete == 0.1m ?
				IndexJobStatusEnum.Started : IndexJobStatusEnum.InProcess,
				PercentComplete = Convert.ToInt32(args.PercentComplete * 100m),
				StatusMessage = args.Message,
				ChannelId = args.ChannelId,
				ChannelName = args.ChannelName
			};

			EventAggregator.GetEvent<IndexContentStatusChangeEvent>().Publish(indexStatus);
		} // End of the StatusChanged method

		private void OnAuthenticationStatusChange(AuthenticationStatusChangeEventArgs arg)
		{
			// try to poke the queue consumer to restart
			if (ApplicationContext.LocalCredentials.GetObject<bool>("IsRegistered"))
			{
				// TryDequeue refuses jobs while there is no access token, so after a login the
				// sleeping worker is woken to retry the queue.
				mQueueConsumer.Poke();
			}
		}

		#region Public Properties

		/// <summary>
		/// Gets the status of this index service.
		/// </summary>
		/// <value>
		/// The status of this instance.
		/// </value>
		public IndexServiceStatusEnum Status
		{
			get
			{
				return mCurrentStatus;
			}

			private set
			{
				if (mCurrentStatus != value)
				{
					mCurrentStatus = value;
				}
			}
		}
		/// <summary>
		/// Gets or sets the channel service.
		/// </summary>
		/// <value>
		/// The channel service.
		/// </value>
		public IChannelService ChannelService { get; set; }
		/// <summary>
		/// Gets or sets the SynchronizationService property value.
		/// </summary>
		public ISynchronizationService SynchronizationService { get; set; }
		/// <summary>
		/// Gets or set the value for the AnalyticsService property.
		/// </summary>
		public IAnalyticsService AnalyticsService { get; set; }
		public IAddinService AddinService { get; set; }
		#endregion
	
	}// End of the IndexContentService class
}// End of the Hydrogen.Net.Services.Indexing namespace

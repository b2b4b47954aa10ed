#region Using Statements

using AvailAnalytics.Activities;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.WebAPI.SDK.Files;
using AVAIL.WebAPI.SDK.Utilities;
using Hydrogen.Net.Core.Extensions;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Core.Models.Analytics;
using Hydrogen.Net.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Hydrogen.Net.Services.Indexing.Pipeline;
using Common.Logging;
using AVAIL.Infrastructure.Interfaces.Strategies;
using Hydrogen.Net.Strategies.Indexing;
using Hydrogen.Net.Core.Events.ChannelEvents;
using AVAIL.Infrastructure.Events;
using Hydrogen.Net.Core.Events;

#endregion

namespace Hydrogen.Net.Services.Indexing
{
	/// <summary>
	/// Runs one job at a time for the single worker; its fields are reset on every Execute, so it
	/// is never shared between concurrent jobs.
	/// </summary>
	internal class IndexExecuteContext
	{
		#region Fields
		/// <summary>
		/// The log instance.
		/// </summary>
		protected static readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");
		/// <summary>
		/// The number of items added per bulk request
		/// </summary>
		private const int _bulkCount = 10;
		/// <summary>
		/// The index job to process
		/// </summary>
		private IIndexJob mJobToProcess;
		/// <summary>
		/// The number of items actually saved to the Hub db
		/// </summary>
		private int mItemSavedCount = 0;
		/// <summary>
		/// Used to cancel this job
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource;

		private List<IIndexContent> _queuedContent = new List<IIndexContent>();
		/// <summary>
		/// Holds the results
		/// </summary>
		private ConcurrentBag<IIndexContent> mResults = new ConcurrentBag<IIndexContent>();
		/// <summary>
		/// The first action to start the ball rolling
		/// </summary>
		private BufferBlock<string> mBufferBlock;
		/// <summary>
		/// The last action responsible for saving the content
		/// </summary>
		private ActionBlock<IIndexContent> mFinalAction;

		private HashSet<Guid> mRemovedChannels = new HashSet<Guid>();

		#endregion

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

		private IIndexContentService mIndexContentService = null;
		private IContentIndexingStrategy mIndexStrategy = null;

		public IndexExecuteContext(IIndexContentService service)
		{
			mIndexContentService = service;
			Init();
			
		}
		/// <summary>
		/// Executes the specified job.
		/// </summary>
		/// <param name="job">The job.</param>
		public void Execute(IIndexJob job)
		{
			// indexing is done via workflow pipeline
			mItemSavedCount = 0;
			// Items a previous job left unsent (cancelled or failed) are not this job's.
			_queuedContent = new List<IIndexContent>();
			mJobToProcess = job;
			_cancellationTokenSource = new CancellationTokenSource();
			// With no source to scan the pipeline is never built, so such a job must supply its
			// items in Content.
			if (mJobToProcess.SourceToScan != null)
			{
				SetIndexStrategy();
				BuildPipeline();
			}
			// create an analytics channel event to track the adding 
			// of content while in the Index Wizard
			var userActivity = new AutoTimedEventActivity("Channel", "Add Content", "Time Elapsed");
			userActivity.SetCustomDimension(CustomDimension.UsageMode, "Indexing Wizard");
			userActivity.SetCustomDimension(CustomDimension.ChannelId,mJobToProcess.DestinationChannel.Id.ToString());
			userActivity.SetCustomDimension(CustomDimension.ChannelName,mJobToProcess.DestinationChannel.Name);
			
			// start us off
			NotifyStatusChanged("Indexing...", 0.1m);
			// notify others that we are beginning
			BeginSequence();
			Stopwatch stopWatch = new Stopwatch();
			stopWatch.Start();
			// our results container
			mResults = new ConcurrentBag<IIndexContent>();
			mRemovedChannels = new HashSet<Guid>();
			try
			{
				if (job.Content.Any())
				{
					// if we have any content in the content property, then use them
					foreach (var item in job.Content)
					{
						mResults.Add(item);
						mItemSavedCount++;
					}
				}
				else
				{
					// SendAsync is not awaited; a post the buffer declines would be lost silently.
					// Complete then lets completion flow down to the final action.
					Parallel.ForEach(mJobToProcess.SourceToScan, (item) => { mBufferBlock.SendAsync(item); });
					mBufferBlock.Complete();
					mFinalAction.Completion.Wait();
				}
				// Blocking on Result is acceptable here because this runs on the dedicated worker
				// thread.
				if (!AddContentBulkAsync(mJobToProcess.DestinationChannel, mResults.ToArray()).Result)
				{
					LOG.Error("Error occured during content indexing");
				}
				else
				{
					try
					{
						if (Directory.Exists(mJobToProcess.TempPath))
						{
							// The temp folder is deleted only after a successful add; a failure
							// here is ignored so the job still completes.
							Directory.Delete(mJobToProcess.TempPath, true);
						}
					}
					catch
					{

					}

					// after indexing we raise this event so that views can act on it
					var channel = new Channel()
					{
						Id = mJobToProcess.DestinationChannel.Id
						,Name = mJobToProcess.DestinationChannel.Name
					};
					var eventArgs = new ChannelIndexingCompleteAlertArgs(channel, mRemovedChannels);
					EventAggregator.GetEvent<ChannelIndexingCompleteAlert>().Publish(eventArgs);
				}
			}
			catch (AggregateException ae)
			{
				LOG.Error("AggregateException caught", ae);
			}


			finally
			{
				stopWatch.Stop();
			}
			// track content analytics
			var activity = new AvailEventActivity("Add Content", "Channel", mJobToProcess.DestinationChannel.Name, mItemSavedCount)
			{
				SourceMode = "Indexing Wizard",
				Channel = new Channel() { Id = mJobToProcess.DestinationChannel.Id, Name = mJobToProcess.DestinationChannel.Name}
			};
			this.mIndexContentService.AnalyticsService.Track(activity);
			// track the time taken to add the selected content
			this.mIndexContentService.AnalyticsService.Track(userActivity, true);
			// we are complete with indexing
			if (!_cancellationTokenSource.IsCancellationRequested)
			{
				NotifyStatusChanged(String.Empty, 1.0m, true);
			}
			// notify others that we are complete
			EndSequence();
		}
		public void CancelJob(Guid jobId)
		{
			if (mJobToProcess != null && mJobToProcess.ID == jobId)
			{
				// Cancelling also drops the job from the cache file at once, so it is not restored
				// on the next start.
				if (_cancellationTokenSource.Token.CanBeCanceled)
				{
					_cancellationTokenSource.Cancel();
					//remove it from cache immediately
					IndexJobsFileHelper.Remove(mJobToProcess.ID);
				}
			}
		}
		public IIndexJob GetRemainingIndexJob()
		{
			// Only content not yet sent is kept; the job's Content is overwritten so a restored
			// job resumes from the unsent items rather than rescanning.
			if (_queuedContent.Any())
			{
				mJobToProcess.Content = _queuedContent;
				return mJobToProcess;
			}
			return null;
		}
		/// <summary>
		/// Adds the content in bulk to the channels.
		/// </summary>
		/// <param name="channel">The <see cref="IIndexChannel"/></param>
		/// <param name="content">The <see cref="IIndexContent"/> to be added.</param>
		
		private async Task<bool> AddContentBulkAsync(IIndexChannel channel, IList<IIndexContent> content)
		{
			// A job with nothing to add has failed nowhere.
			var result = true;
			var total = content.Count();
			int currentCount = 0;
			// Working copy so unsent items can be recovered by GetRemainingIndexJob if the job is
			// interrupted.
			this._queuedContent = content.ToList();
			while (_queuedContent.Any())
			{
				if (_cancellationTokenSource.IsCancellationRequested)
				{
					break;
				}
				// Batches of 10: with 25 items the requests carry 10, 10 and 5, reporting 0.4, 0.8
				// and 1.0.
				var fileToAdd = this._queuedContent.Take(_bulkCount).ToArray();
				
				currentCount += fileToAdd.Count();
				// A failed batch ends the loop with its items and the later ones still queued, so
				// the job reports the failure.
				result = await mIndexContentService.ChannelService.AddContentAsync(channel, fileToAdd, CancellationToken.None);
				if (!result)
				{
					break;
				}
				foreach (var item in fileToAdd)
				{
					this._queuedContent.Remove(item);
					foreach( var channelToRemove in item.ChannelsToRemove)
					{
						mRemovedChannels.Add(channelToRemove.Id);
					}
				}
				// Progress is a 0 to 1 fraction; StatusChanged multiplies it by 100.
				NotifyStatusChanged("Indexing...", (decimal)currentCount/(decimal)total);
				var eventArgs = new ChannelIndexingAlertArgs(new Channel() { Id = channel.Id, Name = channel.Name}, fileToAdd);
				var channelIndexEvent = EventAggregator.GetEvent<ChannelIndexingAlert>();
				channelIndexEvent.Publish(eventArgs);
			}
			
			return result;
		}

		private void Init()
		{
			
		} // End of the Initialize method
		/// <summary>
		/// Builds the pipeline.
		/// </summary>

		private void BuildPipeline()
		{
			var linkOptions = new DataflowLinkOptions { PropagateCompletion = true };
			// first step get files/urls
			mBufferBlock = new BufferBlock<string>();
			mIndexStrategy.BuildPipeline(mJobToProcess, mBufferBlock, SaveContent, out mFinalAction);
			
		}

		private void SetIndexStrategy()
		{
			// The strategy is chosen from the first source entry only; the rest are assumed to be
			// the same kind.
			mIndexStrategy = Hydrogen.Net.Core.Extensions.StringExtension.IsValidUrl(mJobToProcess.SourceToScan[0]) ? (IContentIndexingStrategy)new ContentIndexingUrlStrategy((IndexContentService)mIndexContentService) : new ContentIndexingFileStrategy((IndexContentService)mIndexContentService);
		}


		/// <summary>
		/// Begins the sequence.
		/// </summary>
		private void BeginSequence()
		{
			mIndexContentService.SynchronizationService.BeginSequence(mJobToProcess.SequenceId,
																		mJobToProcess.DestinationChannel.Id, 
																		mJobToProcess.DestinationChannel.GetType(),CancellationToken.None);
		}

		/// <summary>
		/// Ends the sequence.
		/// </summary>
		private void EndSequence()
		{
			EndSequence(mJobToProcess.SequenceId,
							mJobToProcess.DestinationChannel.Id,
							mJobToProcess.DestinationChannel.GetType());
		}

		/// <summary>
		/// Ends the sequence.
		/// </summary>
		/// <param name="sequenceId">The sequence id.</param>
		/// <param name="channelId">The channel id.</param>
		/// <param name="objectType">Type of the object.</param>
		private void EndSequence(Guid sequenceId, Guid channelId, Type objectType)
		{
			mIndexContentService.SynchronizationService.CompleteSequence(sequenceId,
							channelId,
							objectType);
							
		}
		private void SaveContent(IIndexContent content)
		{
			Interlocked.Increment(ref mItemSavedCount);
			// Items past ContentThreshold are counted but not kept, so mItemSavedCount can exceed
			// what is actually added.
			if (mItemSavedCount <= mJobToProcess.ContentThreshold)
			{
				mResults.Add(content);
			}
		}

		/// <summary>
		/// Notifies the status changed.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="percentComplete">The percent complete.</param>
		/// <param name="isComplete">if set to <c>true</c> [is complete].</param>

		public void NotifyStatusChanged(string message, decimal percentComplete = 0.0m, bool isComplete = false)
		{
			var eventArgs = new IndexStatusChangeEventArgs(mJobToProcess);
			// set the status based on the event arguments
			eventArgs.IsComplete = isComplete;
			// Only the opening 0.1 notification counts as long running.
			eventArgs.IsLongRunning = percentComplete == 0.1m;
			eventArgs.Message = message;
			eventArgs.PercentComplete = percentComplete;
			// send out the event
			if (StatusChanged != null)
			{
				StatusChanged(eventArgs);
			}
		}
	}
}

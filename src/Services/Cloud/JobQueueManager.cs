/*
 * Owns the upload JobQueue and its consumer and is the entry point for submitting jobs. Init
 * builds both and subscribes to two events. An authentication status change reports leftover
 * queued jobs and then starts the consumer, and application exit shuts the consumer down. Each
 * pushed job is enqueued and then announced as pending through a PublishStatusChange event, with
 * channel details chosen by the job's concrete type. Nothing is queued or announced when the queue
 * failed to initialize.
 */
using Common.Logging;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Events;
using Hydrogen.Net.Core;
using Hydrogen.Net.Core.Events;
using Hydrogen.Net.Core.Models;
using System.Linq;
using System.Messaging;
using System;
using Hydrogen.Net.Core.Models.Cloud;
using AVAIL.Infrastructure;

namespace Hydrogen.Net.Services.Cloud
{
    public class JobQueueManager : IJobQueueManager
    {
        private JobQueue _workQueue;
        private JobQueueConsumer _queueConsumer;

        /// <summary>
        /// These strings match the PayloadType values CloudJobFactory writes, and the switch
        /// statements compare against them to choose the status text.
        /// </summary>
        protected const string THUMBNAIL_JOB_PAYLOAD_TYPE = "Hydrogen.Net.Core.Models.UploadThumbnailJob";
        protected const string CHANNEL_PREVIEW_JOB_PAYLOAD_TYPE = "Hydrogen.Net.Core.Models.Cloud.UploadChannelPreviewImageJob";
        protected const string THUMBNAIL_TEXT = "Virtualizing Thumbnails";
        protected const string CHANNEL_IMAGE_TEXT = "Uploading Channel Card";

        public AWSCloudService AWSCloudService { get; set; }

        public bool IsInitialized
        {
            get
            {
                return _workQueue.IsInitialized;
            }
        }

        public JobQueueManager(AWSCloudService cloudService)
        {
            AWSCloudService = cloudService;
            Init();
        }

        /// <summary>
        /// Sets up the work queue and its consumer.
        /// </summary>
        public void Init()
        {
            _workQueue = new JobQueue(AWSCloudService);
            _queueConsumer = new JobQueueConsumer(_workQueue);

            // The event arguments are not inspected, so every authentication status change
            // re-reports leftovers and calls Start; Start skips worker slots that are already
            // filled.
            EventAggregator.GetEvent<AuthenticationStatusChangeEvent>().Subscribe(StartConsumer);
            EventAggregator.GetEvent<ApplicationExitingEvent>().Subscribe(OnShutdown);
        }

        public void PushJobToQueue(IUploadItem job)
        {
            if (IsInitialized)
            {
                _workQueue.Enqueue(job);

                // The default label applies to every other payload type, publish jobs included.
                string jobStatusMessage = "Content Upload";
                switch (job.PayloadType)
                {
                    case THUMBNAIL_JOB_PAYLOAD_TYPE:
                        jobStatusMessage = THUMBNAIL_TEXT;
                        break;
                    case CHANNEL_PREVIEW_JOB_PAYLOAD_TYPE:
                        jobStatusMessage = CHANNEL_IMAGE_TEXT;
                        break;
                }
                PostJobStatus(job, IndexJobStatusEnum.pending, jobStatusMessage);
            }
        }

        /// <summary>
        /// TotalJobs comes from the job's JobItemCount. For jobs built by PeekQueueOnStart, that
        /// count is the number of queued messages sharing its JobStatusId.
        /// </summary>
        public void PostJobStatus(IUploadItem job, IndexJobStatusEnum status, string message)
        {
            JobStatus jobStatus = new JobStatus()
            {
                JobStatusId = job.JobStatusId,
                JobItemId = job.JobId,
                StatusMessage = message,
                JobStatusEnum = status,
                TotalJobs = job.JobItemCount,
                IsUploadJob = true
            };

            // Publish jobs report their source channel and thumbnail jobs their channel id and
            // name. Preview-image jobs report only a channel id, with no name or JobType, and any
            // other type reports no channel details.
            if (job is PublishJob)
            {
                jobStatus.ChannelId = ((PublishJob)job).SourceChannelId;
                jobStatus.ChannelName = ((PublishJob)job).SourceChannelName;
                jobStatus.JobType = "Publish Content";
            }
            else if (job is UploadThumbnailJob)
            {
                jobStatus.ChannelId = ((UploadThumbnailJob)job).ChannelId;
                jobStatus.ChannelName = ((UploadThumbnailJob)job).ChannelName;
                jobStatus.JobType = "Virtualize Thumbnails";
            }
            else if (job is UploadChannelPreviewImageJob)
            {
                jobStatus.ChannelId = ((UploadChannelPreviewImageJob)job).ChannelId;
            }
                var publishStatusEvent = EventAggregator.GetEvent<Core.Events.PublishEvents.PublishStatusChange>();
            publishStatusEvent.Publish(jobStatus);
        }

        private void StartConsumer(AuthenticationStatusChangeEventArgs arg)
        {
            // report leftovers from last time this queue was active before consuming
            PeekQueueOnStart();
            _queueConsumer.Start();
        }

        private void OnShutdown(ApplicationExitingEventArgs arg)
        {
            _queueConsumer.Shutdown();
        }

        private void PeekQueueOnStart()
        {
            // Each message body is rebuilt into an item here and again below. If a body cannot be
            // rebuilt, the exception leaves StartConsumer before the consumer is started. For
            // example, three leftover messages sharing one JobStatusId form a group of 3.
            foreach (var group in _queueConsumer.PeekQueueItems().GroupBy(x => ((IUploadItem)((Job)x.Body).GetObject()).JobStatusId))
            {
                int queueJobsCount = group.Count();

                foreach (var leftoverMessage in group)
                {
                    var leftoverJob = (IUploadItem)((Job)leftoverMessage.Body).GetObject();

                    if (leftoverJob.JobItemCount != queueJobsCount)
                    {
                        // Only the rebuilt copy is changed; peeking leaves the queued message as
                        // it was. Each job in a group of 3 reports TotalJobs 3.
                        leftoverJob.JobItemCount = queueJobsCount;
                    }

                    string jobStatusMessage = "Content Upload";
                    switch (leftoverJob.PayloadType)
                    {
                        case THUMBNAIL_JOB_PAYLOAD_TYPE:
                            jobStatusMessage = THUMBNAIL_TEXT;
                            break;
                        case CHANNEL_PREVIEW_JOB_PAYLOAD_TYPE:
                            jobStatusMessage = CHANNEL_IMAGE_TEXT;
                            break;
                    }
                    PostJobStatus(leftoverJob, IndexJobStatusEnum.pending, jobStatusMessage);
                }
            }
        }
    }
}

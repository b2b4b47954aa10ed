/*
 * Stores upload jobs in a per-user private queue through System.Messaging as XML-serialized Job
 * envelopes, and rebuilds IUploadItem objects from them on receive or peek. Init creates the queue
 * if it is missing. If anything there throws, IsInitialized stays false and TryDequeue and TryPeek
 * return false. Every restored item gets the AWSCloudService passed to the constructor.
 */
using Hydrogen.Net.Core.Models;
using Common.Logging;
using AVAIL.Infrastructure.Interfaces;
using System.Messaging;
using System;
using System.Linq;

namespace Hydrogen.Net.Services.Cloud
{
    public class JobQueue
    {
        private const string MSG_QUEUE_PATH = @".\Private$\AvailUploadQueue";
        readonly ILog LOG = LogManager.GetLogger(typeof(JobQueue));

        private MessageQueue messageQueue;
        private AWSCloudService AWSCloudService;

        public bool IsInitialized { get; private set; }

        public JobQueue(AWSCloudService cloudService)
        {
            IsInitialized = false;
            AWSCloudService = cloudService;
            Init();
        }

        /// <summary>
        /// Sets up the message queue.
        /// </summary>
        private void Init()
        {
            // The user-name suffix gives each operating-system user a separate queue.
            var queuePath = @".\Private$\AvailUploadQueue_" + Environment.UserName;

            try
            {
                if (!MessageQueue.Exists(queuePath))
                {
                    MessageQueue.Create(queuePath);
                }

                messageQueue = new MessageQueue(queuePath);
                // The formatter knows only the Job type, so every message body read back must be a
                // Job.
                messageQueue.Formatter = new XmlMessageFormatter(new Type[] { typeof(Job) });
                IsInitialized = true;
            }
            catch (Exception ex)
            {
                LOG.Warn("Error Initializing MessageQueue", ex);
            }
        }

        /// <summary>
        /// Uses messageQueue without checking IsInitialized.
        /// </summary>
        public void Enqueue(IUploadItem job)
        {
            Job messageJob = new Job()
            {
                JobId = job.JobId,
                PayloadType = job.PayloadType,
                Payload = job.Serialize()
            };

            // The job id string becomes the message label.
            messageQueue.Send(messageJob, job.JobId.ToString());
        }

        public Message[] PeekQueueMessages()
        {
            try
            {
                // Mono's System.Messaging has no GetAllMessages; its enumerator peeks without removing.
                return messageQueue.Cast<Message>().ToArray();
            }
            catch (Exception ex)
            {
                LOG.Warn("Error GetAllMessages in PeekQueueMessages MessageQueue", ex);
                // An empty array on failure lets callers iterate without a null check.
                return new Message[0];
            }
        }
        public bool TryDequeue(out IUploadItem uploadItem, int timeout)
        {
            return ViewItemFromMessageQueue(out uploadItem, timeout, x => messageQueue.Receive(x));
        }

        public bool TryPeek(out IUploadItem uploadItem, int timeout)
        {
            return ViewItemFromMessageQueue(out uploadItem, timeout, x => messageQueue.Peek(x));
        }


        // Private Instance Methods
        private bool ViewItemFromMessageQueue(out IUploadItem uploadItem, int timeout, Func<TimeSpan, Message> viewingMethod)
        {
            uploadItem = null;

            if (!IsInitialized)
            {
                return false;
            }

            try
            {
                // The timeout is in milliseconds; for example, 1000 waits up to one second for a
                // message.
                Message message = viewingMethod(new TimeSpan(0, 0, 0, 0, timeout));
                Job job = (Job)message.Body;
                // Job.GetObject rebuilds the item from its payload. If that or the cast throws,
                // the general catch logs the error and returns false, and with Receive the message
                // has already left the queue.
                uploadItem = (IUploadItem)job.GetObject();
                uploadItem.CloudService = AWSCloudService;
            }
            catch (MessageQueueException eMQ)
            {
                // IOTimeout only means no message arrived within the timeout, which is normal for
                // an empty queue, so it is not logged.
                if (eMQ.MessageQueueErrorCode != MessageQueueErrorCode.IOTimeout)
                {
                    LOG.Error(eMQ);
                }
                return false;
            }
            catch (Exception e)
            {
                LOG.Error(e);
                return false;
            }

            return true;
        }
    }
}

/*
 * Runs cloud jobs from ICloudJobFactory end to end: each is pushed on the job queue and its status
 * posts are followed, and its results are checked in an S3 bucket and in the server's data. Every
 * PublishStatusChange is collected into a queue per JobStatusId, and RunJob takes from that queue
 * until the job completes, fails or goes quiet. The bucket and the account's S3 keys are prepared
 * once, on first use of Endpoint or Keys. The tests cover both key layouts, failure paths with
 * their log file and change log, recovery after a failed job, and how the batch count is reported
 * for messages already waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon;
using Amazon.S3;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Interfaces.Factories;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.Core.Events;
using Hydrogen.Net.Core.Events.PublishEvents;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Core.Models.Cloud;
using Xunit;

namespace Hydrogen.Net.Tests
{
    /// <summary>
    /// Publish jobs made by the cloud job factory, pushed on the message queue and run by
    /// the consumer that the sign-in started, upload to S3 (moto) and add the item to the cloud
    /// channel of the server stand-in.
    /// </summary>
    public class CloudTests
    {
        /// <summary>
        /// Lazy, so the account keys, the new sign-in and the bucket are set up at most once, on
        /// first use.
        /// </summary>
        private static readonly Lazy<string> mBucket = new Lazy<string>(PrepareCloud);

        /// <summary>
        /// One queue per job status id. A queue is made by whichever comes first, the post or the
        /// wait, so posts made before RunJob starts waiting are kept.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, BlockingCollection<JobStatus>> mStatuses = Subscribe();

        /// <summary>
        /// Reading this prepares the cloud on first use. Published paths are expected to begin with
        /// this URL.
        /// </summary>
        private static string Endpoint => "https://" + mBucket.Value + ".s3.amazonaws.com";

        // Gives the test account S3 credentials, signs in again so the local credentials carry
        // them, and makes a fresh bucket in moto.
        private static string PrepareCloud()
        {
            ServerStore.Change(d =>
            {
                var account = d.Accounts.First(a => a.Id == TestHost.AccountId);
                // The same key values the S3 clients in this class use, so jobs write to the same
                // store the test reads.
                account.S3AccessKey = account.S3SecretKey = account.S3SessionToken = "testing";
            });
            // Signing in again gives the local credentials the keys just stored.
            TestHost.SignIn();

            // A new bucket for each run, so Keys sees only this run's uploads.
            var bucket = "hydrogen-" + Guid.NewGuid().ToString("N");
            using (var client = new AmazonS3Client("testing", "testing", RegionEndpoint.USEast1))
            {
                client.PutBucketAsync(bucket).GetAwaiter().GetResult();
            }
            return bucket;
        }

        private static List<string> Keys()
        {
            using (var client = new AmazonS3Client("testing", "testing", RegionEndpoint.USEast1))
            {
                // A single listing call, with its results read synchronously.
                return client.ListObjectsAsync(mBucket.Value).GetAwaiter().GetResult().S3Objects.Select(o => o.Key).ToList();
            }
        }

        private static ConcurrentDictionary<Guid, BlockingCollection<JobStatus>> Subscribe()
        {
            var statuses = new ConcurrentDictionary<Guid, BlockingCollection<JobStatus>>();
            // Every status post of any job is queued under its own JobStatusId.
            EventAggregator.GetEvent<PublishStatusChange>().Subscribe(s => statuses.GetOrAdd(s.JobStatusId, id => new BlockingCollection<JobStatus>()).Add(s));
            return statuses;
        }

        private static BlockingCollection<JobStatus> Statuses(Guid jobStatusId)
        {
            return mStatuses.GetOrAdd(jobStatusId, id => new BlockingCollection<JobStatus>());
        }

        private static Content NewContent(string path)
        {
            // Title is the file name without its extension, and the only location is the file path
            // itself.
            return new Content { Id = Guid.NewGuid(), Title = Path.GetFileNameWithoutExtension(path), IndexPath = path, Locations = { new Location { Value = path } } };
        }

        private static IUploadItem NewPublishJob(Content content, Guid sourceId, Guid cloudId, ChannelTypeEnum publishType, int itemCount = 1, Guid? jobId = null)
        {
            // The job id is optional; the batch test passes one shared id and an item count of 5.
            return TestHost.Get<ICloudJobFactory>().CreatePublishJob(TestHost.AccountId, new AWSJobContext(Endpoint), content, "source", sourceId, cloudId,
                publishType, itemCount, jobId);
        }

        // Pushes the job; its status posts until one ends it (or a minute passes without a post).
        private static List<JobStatus> RunJob(IUploadItem job)
        {
            TestHost.Get<IJobQueueManager>().PushJobToQueue(job);
            var seen = new List<JobStatus>();
            // Waits up to 60 seconds for each post, stops after Complete or Error, and returns the
            // posts in the order they came.
            while (Statuses(job.JobStatusId).TryTake(out var status, 60000))
            {
                seen.Add(status);
                if (status.JobStatusEnum == IndexJobStatusEnum.Complete || status.JobStatusEnum == IndexJobStatusEnum.Error)
                {
                    break;
                }
            }
            return seen;
        }

        // A file with a same-named .txt beside it, in a fresh folder.
        private static string FileWithText(string name)
        {
            // A new folder per call, so files from other tests never sit beside this one.
            var path = TestHost.PathOf("publish", Guid.NewGuid().ToString("N"), name);
            File.WriteAllText(path, name);
            // The companion text file is expected to be uploaded with the main file and listed
            // among the associated files.
            File.WriteAllText(Path.ChangeExtension(path, ".txt"), "notes");
            return path;
        }

        [Fact]
        public void PublishUploadsFileAndTextAndAddsItToCloudChannel()
        {
            var cloudId = TestHost.AddChannel("publish cloud", "Read", "Edit");
            var content = NewContent(FileWithText("part.dwg"));

            var statuses = RunJob(NewPublishJob(content, TestHost.AddChannel("publish source", "Read"), cloudId, ChannelTypeEnum.INDEX));

            // A successful job posts exactly pending, Starting and Complete, in that order.
            Assert.Equal(new[] { IndexJobStatusEnum.pending, IndexJobStatusEnum.Starting, IndexJobStatusEnum.Complete }, statuses.Select(s => s.JobStatusEnum).ToArray());
            // Internal publishes are keyed by account and content id, with each file keeping its
            // own extension.
            var prefix = "Content_Internal/" + TestHost.AccountId + "/" + content.Id;
            Assert.Contains(prefix + ".dwg", Keys());
            Assert.Contains(prefix + ".txt", Keys());
            // Single also checks that the cloud channel received exactly one published item.
            var published = ServerStore.Read(d => d.Channels.First(c => c.Id == cloudId).PublishedContent.Single());
            Assert.Equal(Endpoint + "/" + prefix + ".dwg", published.Content.IndexPath);
            Assert.Contains(Endpoint + "/" + prefix + ".txt", published.AssociatedFiles);
        }

        [Fact]
        public void MarketplacePublishKeysFollowTheFolderLayoutUnderTheRootFolderId()
        {
            var cloudId = TestHost.AddChannel("marketplace cloud", "Read", "Edit");
            var path = FileWithText("valve.rfa");

            Assert.Equal(IndexJobStatusEnum.Complete, RunJob(NewPublishJob(NewContent(path), Guid.NewGuid(), cloudId, ChannelTypeEnum.Marketplace)).Last().JobStatusEnum);

            // The job registered a root folder for the account and the file's path root; its id is
            // part of the key.
            var rootId = ServerStore.Read(d => d.FileRootFolders.Single(f => f.AccountId == TestHost.AccountId && f.PathRoot == Path.GetPathRoot(path)).Id);
            // The file's folder without its leading slash, then the file name without extension.
            // The .rfa and .txt keys share this prefix.
            var prefix = "Content/" + TestHost.AccountId + "/" + rootId + "/" + Path.GetDirectoryName(path).TrimStart('/') + "/valve";
            Assert.Contains(prefix + ".rfa", Keys());
            Assert.Contains(prefix + ".txt", Keys());
            var published = ServerStore.Read(d => d.Channels.First(c => c.Id == cloudId).PublishedContent.Single());
            Assert.Equal(Endpoint + "/" + prefix + ".rfa", published.Content.IndexPath);
            Assert.Contains(Endpoint + "/" + prefix + ".txt", published.AssociatedFiles);
        }

        [Fact]
        public void ThumbnailJobWithoutPreviewsEndsInError()
        {
            // Imaging is missing here, so no preview of the file can be made.
            var job = TestHost.Get<ICloudJobFactory>().CreateThumbnailJob(TestHost.AccountId, new AWSJobContext(Endpoint), NewContent(FileWithText("sheet.dwg")), "source", Guid.NewGuid());

            Assert.Equal(IndexJobStatusEnum.Error, RunJob(job).Last().JobStatusEnum);
        }

        [Fact]
        public void JobsStillRunAfterAFailedJobWhoseErrorCannotBeLogged()
        {
            var cloudId = TestHost.AddChannel("unlogged cloud", "Read", "Edit");
            // The server knows no such source channel, so it refuses the failed job's change log.
            var failed = NewPublishJob(NewContent(TestHost.PathOf("unlogged", Guid.NewGuid().ToString("N"), "gone.dwg")), Guid.NewGuid(), cloudId, ChannelTypeEnum.INDEX);
            // A job that fails, with a change log the server refuses, must not stop the consumer.
            Assert.Equal(IndexJobStatusEnum.Error, RunJob(failed).Last().JobStatusEnum);

            // The next job still runs to completion.
            Assert.Equal(IndexJobStatusEnum.Complete, RunJob(NewPublishJob(NewContent(FileWithText("next.dwg")), Guid.NewGuid(), cloudId, ChannelTypeEnum.INDEX)).Last().JobStatusEnum);
        }

        [Fact]
        public void MissingFileEndsInErrorWithItsLogFileAndChangeLog()
        {
            var sourceId = TestHost.AddChannel("missing source", "Read");
            var path = TestHost.PathOf("missing", Guid.NewGuid().ToString("N"), "gone.dwg");
            var content = NewContent(path);
            var job = NewPublishJob(content, sourceId, TestHost.AddChannel("missing cloud", "Read", "Edit"), ChannelTypeEnum.INDEX);

            var last = RunJob(job).Last();

            // The last post carries Error as both its status and its message.
            Assert.Equal((IndexJobStatusEnum.Error, "Error"), (last.JobStatusEnum, last.StatusMessage));
            var logFile = Path.Combine(Path.GetTempPath(), job.JobStatusId + ".txt");
            // Polls up to 100 times at 100 ms, about 10 seconds, since the log file may be written
            // after the Error post.
            for (var i = 0; i < 100 && !File.Exists(logFile); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("File not found: " + path, File.ReadAllText(logFile).Trim());
            // The failure is recorded on the source channel as a PublishError change, with the
            // content's title under its id.
            var change = ServerStore.Read(d => d.ChangeLogs.Single(c => c.ChannelId == sourceId));
            Assert.Equal(ChangeLogType.PublishError, change.Type);
            Assert.Equal(content.Title, change.Change.Content[content.Id]);
        }

        [Fact]
        public void PendingMessagesAreCountedIntoTheirBatchAtStart()
        {
            var cloudId = TestHost.AddChannel("batch cloud", "Read", "Edit");
            var folder = Guid.NewGuid().ToString("N");

            // The consumer runs one job at a time; holding the first job at its Starting post
            // keeps the batch in the queue while the start counts it.
            var blocker = NewPublishJob(NewContent(TestHost.PathOf("batch", folder, "missing.dwg")), Guid.NewGuid(), cloudId, ChannelTypeEnum.INDEX);
            var release = new ManualResetEventSlim();
            // Blocks the thread posting the blocker's Starting status for up to 30 seconds,
            // holding the consumer on that job.
            EventAggregator.GetEvent<PublishStatusChange>().Subscribe(s =>
            {
                if (s.JobStatusId == blocker.JobStatusId && s.JobStatusEnum == IndexJobStatusEnum.Starting)
                {
                    release.Wait(30000);
                }
            });
            // All three items share this id as their job id, so their posts arrive under it.
            var batchId = Guid.NewGuid();
            var batch = new List<IUploadItem>();
            for (var i = 0; i < 3; i++)
            {
                var path = TestHost.PathOf("batch", folder, "item" + i + ".dwg");
                File.WriteAllText(path, "item");
                // Each item claims a batch of 5, more than the three actually pushed.
                batch.Add(NewPublishJob(NewContent(path), Guid.NewGuid(), cloudId, ChannelTypeEnum.INDEX, 5, batchId));
            }
            try
            {
                TestHost.Get<IJobQueueManager>().PushJobToQueue(blocker);
                // Waits until the blocker has reached Starting (or 10 seconds pass without a post)
                // before pushing the batch.
                while (Statuses(blocker.JobStatusId).TryTake(out var status, 10000) && status.JobStatusEnum != IndexJobStatusEnum.Starting)
                {
                }
                batch.ForEach(TestHost.Get<IJobQueueManager>().PushJobToQueue);
                // Published while the batch is still waiting in the queue behind the held job.
                EventAggregator.GetEvent<AuthenticationStatusChangeEvent>().Publish(new AuthenticationStatusChangeEventArgs());
            }
            finally
            {
                // Released in finally, so the consumer is freed even if pushing fails.
                release.Set();
            }

            var posted = new List<JobStatus>();
            // Takes up to six posts, giving up after 10 seconds without one.
            while (posted.Count < 6 && Statuses(batchId).TryTake(out var status, 10000))
            {
                posted.Add(status);
            }
            Assert.All(posted, s => Assert.Equal(IndexJobStatusEnum.pending, s.JobStatusEnum));
            // The first three posts keep the given count of 5. The next three report 3, the number
            // of batch items that were waiting in the queue.
            Assert.Equal(new[] { 5, 5, 5, 3, 3, 3 }, posted.Select(s => s.TotalJobs).ToArray());
        }
    }
}

/*
 * Decides how to scan a content item's first location and feeds scan jobs to a background queue
 * consumer, remembering results so repeat requests can be answered early. Two caches record, per
 * content id, which paths were not found and which bad paths map to a found path, and each cache
 * has its own reader-writer lock. BeginScanForContent checks the not-found cache, then the found
 * cache, and only otherwise queues a full scan. Completions arrive through the static
 * ScanExecute.OnScanComplete event, update the caches and are republished as ContentScanComplete.
 * Init must be called so the consumer is shut down when the application exits.
 */
namespace Hydrogen.Net.Services
{
    using AVAIL.Infrastructure.Events;
    using AVAIL.Infrastructure.Interfaces;
    using Hydrogen.Net.Core.Models;
    using Hydrogen.Net.Core.Utilities;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Scanning;
    using Hydrogen.Net.Core.Events;
    using Hydrogen.Net.Core.Events.ContentEvents;
    using Hydrogen.Net.Core.Exceptions;
    using ApplicationExitingEvent = Core.Events.ApplicationExitingEvent;
    using ApplicationExitingEventArgs = Core.Events.ApplicationExitingEventArgs;

    public class ScanService : AServiceBase, IScanService
    {
        #region Memebers

        private readonly Hasher mHasher = new Hasher();
        /// <summary>
        /// Maps a content id to the set of paths whose scan reported not found, guarded by
        /// mNotFoundLock. Nothing in this class removes entries, so a path stays answered as not
        /// found for the life of the service.
        /// </summary>
        private Dictionary<string, HashSet<string>> mNotFoundContent;
        private ReaderWriterLockSlim mNotFoundLock;
        /// <summary>
        /// Maps a content id to a map from a bad path to the path where the content was found,
        /// guarded by mFoundContentLocker.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> mAlreadyFoundContent;
        private ReaderWriterLockSlim mFoundContentLocker;
        private ScanJobQueue mScanQueue;
        private ScanJobQueueConsumer mScanQueueConsumer;

        public IContentService ContentService { get; set; }

        public IIndexContentService IndexContentService { get; set; }

        public ISettingsService SettingsService { get; set; }

        #endregion Memebers

        #region Constructors

        public ScanService(ILoginService loginService, IIndexContentService indexContentService, IContentService contentService, ISettingsService settingsService)
            : base(loginService)
        {
            IndexContentService = indexContentService;
            ContentService = contentService;
            SettingsService = settingsService;
            // Runs after the assignments because the queue consumer is created inside it with
            // IndexContentService and ContentService; running it first would hand the consumer
            // null services.
            OnInitialize();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Kept out of the constructor; until it is called, application exit does not stop the
        /// queue consumer.
        /// </summary>
        public void Init()
        {
            EventAggregator.GetEvent<ApplicationExitingEvent>().Subscribe(OnShutdown);
        }

        /// <summary>
        /// Suppose an earlier scan of content A at path P reported not found: a new request for A
        /// at P publishes a not-found result at once and queues nothing. If A was instead found at
        /// Q and Q still validates, a job with ProcessIndex set and GoodPath Q is queued, and a
        /// found result for Q is published without waiting for that job.
        /// </summary>
        public void BeginScanForContent(IContent content, IChannel channel)
        {
            var avaid = content.Avaid;
            var origPath = content.Locations.FirstOrDefault().Value;

            if (IsContentAlreadyNotFound(avaid, origPath))
            {
                SendBackAlreadyScannedContent(avaid, origPath, false);
                return;
            }

            var scanPath = IsContentAlreadyFound(avaid, origPath);
            // An empty string from IsContentAlreadyFound means there is no valid cached path.
            if (!String.IsNullOrWhiteSpace(scanPath))
            {
                var job = CreateScanJob(content, channel, true, scanPath);
                ProcessScanJob(job);
                SendBackAlreadyScannedContent(avaid, scanPath, true);
                return;
            }

            var scanJob = CreateScanJob(content, channel);
            ProcessScanJob(scanJob);
        }

        public void ClearScanServiceQueue()
        {
            mScanQueue.ClearQueue();
        }

        private void OnInitialize()
        {
            mFoundContentLocker = new ReaderWriterLockSlim();
            mNotFoundLock = new ReaderWriterLockSlim();
            mAlreadyFoundContent = new Dictionary<string, Dictionary<string, string>>();
            mNotFoundContent = new Dictionary<string, HashSet<string>>();

            mScanQueue = new ScanJobQueue();
            mScanQueueConsumer = new ScanJobQueueConsumer(mScanQueue, IndexContentService, ContentService, this);

            // Subscribed before the consumer starts, so the handler is in place before any queued
            // job can complete. The event is static, so this handler receives every completion
            // raised through ScanExecute.
            ScanExecute.OnScanComplete += Content_ScanComplete;
            mScanQueueConsumer.Start();
        }

        private void AddBrokenContentToNotFoundList(string avaid, string path)
        {
            mNotFoundLock.EnterWriteLock();
            try
            {
                if (!mNotFoundContent.ContainsKey(avaid))
                {
                    mNotFoundContent.Add(avaid, new HashSet<String>());
                }

                mNotFoundContent[avaid].Add(path);
            }
            finally
            {
                mNotFoundLock.ExitWriteLock();
            }
        }

        private void AddContentToFoundList(ContentEventArgs args)
        {
            mFoundContentLocker.EnterWriteLock();
            try
            {
                if (!mAlreadyFoundContent.ContainsKey(args.Avaid))
                {
                    mAlreadyFoundContent.Add(args.Avaid, new Dictionary<string, string>());
                }

                // A second found result for the same bad path replaces the path it maps to.
                mAlreadyFoundContent[args.Avaid][args.BadPath] = args.NewPath;
            }
            finally
            {
                mFoundContentLocker.ExitWriteLock();
            }
        }

        private void RemoveFoundPath(string avaid, string badPath)
        {
            // The upgradeable read lock lets the existence check run alongside plain readers, and
            // only one upgradeable holder can exist at a time. As a result, no other remover can
            // change the entry between the check and the write.
            mFoundContentLocker.EnterUpgradeableReadLock();
            try
            {
                if (mAlreadyFoundContent.ContainsKey(avaid) && mAlreadyFoundContent[avaid].ContainsKey(badPath))
                {
                    mFoundContentLocker.EnterWriteLock();
                    try
                    {
                        mAlreadyFoundContent[avaid].Remove(badPath);
                    }
                    finally
                    {
                        mFoundContentLocker.ExitWriteLock();
                    }
                }
            }
            finally
            {
                mFoundContentLocker.ExitUpgradeableReadLock();
            }
        }

        private bool ValidateFoundPath(string expectedHash, string goodPath)
        {
            var file = new FileInfo(goodPath);
            var actualHash = string.Empty;
            try
            {
                actualHash = mHasher.ComputeHash(file);
            }
            catch (HashException he)
            {
                LOG.WarnFormat("{0}, FileName:{1}, ErrorMessage:{2}", "Error Computing hash for content",
                    file.FullName, he.InnerException.Message);

            }
            // A failed hash leaves actualHash empty, which makes the comparison false and treats the
            // found path as no longer valid.
            return expectedHash.Equals(actualHash);
        }

        /// <summary>
        /// A call with just content and channel binds to this overload rather than the one with
        /// optional parameters, because C# prefers the candidate that needs no default arguments.
        /// The result is a full scan job with an empty GoodPath.
        /// </summary>
        private IScanJob CreateScanJob(IContent content, IChannel channel)
        {
            return CreateScanJob(content, channel, false, string.Empty);
        }

        /// <summary>
        /// ProcessIndex carries justReindex, so jobs built from a cached found path are flagged and
        /// carry that path as GoodPath.
        /// </summary>
        private IScanJob CreateScanJob(IContent content, IChannel channel, bool justReindex = false, string goodPath = null)
        {
            return new ScanJob
            {
                Avaid = content.Avaid,
                LocationToScan = content.Locations.FirstOrDefault().Value,
                DestinationChannel = channel,
                ProcessIndex = justReindex,
                GoodPath = goodPath
            };
        }

        /// <summary>
        /// Caches are updated before the event is published, so subscribers reacting to it already
        /// see this result. A found result records the bad-to-new mapping and then drops any
        /// mapping whose bad path equals the new path; a not-found result adds the bad path to the
        /// not-found cache.
        /// </summary>
        private void Content_ScanComplete(object sender, ContentEventArgs args)
        {
            if (args.IsFound)
            {
                AddContentToFoundList(args);
                RemoveFoundPath(args.Avaid, args.NewPath);
            }
            else
            {
                AddBrokenContentToNotFoundList(args.Avaid, args.BadPath);
            }

            EventAggregator.GetEvent<ContentScanComplete>().Publish(args);
        }

        private void SendBackAlreadyScannedContent(string avaid, string path, bool isFound)
        {
            // BadPath is left unset here. For a found result, NewTitle is the path's file name
            // (for example C:\media\clip.mov gives clip.mov), and the path is removed from the
            // settings service's bad-path set.
            var args = new ContentEventArgs
                {
                    IsFound = isFound,
                    Avaid = avaid,
                    NewPath = path
                };

            if (isFound)
            {
                args.NewTitle = Path.GetFileName(path);
                SettingsService.MarkPathAsGood(path);
            }

            EventAggregator.GetEvent<ContentScanComplete>().Publish(args);
        }

        [Flags]
        enum CAN_SCAN
        {
            FOUND = 0,
            SCAN = 1,
            REINDEX = 2,
        }

        /// <summary>
        /// Returns the cached found path, or an empty string when there is none or it fails
        /// validation; a mapping that fails validation is removed. Validation computes a file hash
        /// while the read lock is held, so writers wait for it.
        /// </summary>
        private string IsContentAlreadyFound(string avaid, string possibleBadPath)
        {
            var foundContent = string.Empty;
            var removePath = false;
            mFoundContentLocker.EnterReadLock();
            try
            {
                if (mAlreadyFoundContent.ContainsKey(avaid) && mAlreadyFoundContent[avaid].ContainsKey(possibleBadPath))
                {
                    //If the file is no Longer there, we shouldn't bother sending it back as found
                    if (ValidateFoundPath(avaid, mAlreadyFoundContent[avaid][possibleBadPath]))
                    {
                        foundContent = mAlreadyFoundContent[avaid][possibleBadPath];
                    }
                    else
                    {                        
                        removePath = true; //Do not enter write lock here, need to release this lock first
                    }
                }
            }
            finally
            {
                mFoundContentLocker.ExitReadLock();
            }

            // RemoveFoundPath takes an upgradeable read lock. ReaderWriterLockSlim's default
            // no-recursion policy refuses that lock to a thread still holding a read lock, so the
            // removal waits until ExitReadLock.
            if (removePath)
            {
                RemoveFoundPath(avaid, possibleBadPath);
            }
            return foundContent;
        }

        private bool IsContentAlreadyNotFound(string avaid, string path)
        {
            var isAlreadyNotFound = false;
            mNotFoundLock.EnterReadLock();
            try
            {
                // Matching is exact and case-sensitive, since the sets use the default string
                // comparer.
                if (mNotFoundContent.ContainsKey(avaid) && mNotFoundContent[avaid].Contains(path))
                {
                    isAlreadyNotFound = true;
                }
            }
            finally
            {
                mNotFoundLock.ExitReadLock();
            }

            return isAlreadyNotFound;
        }

        private void ProcessScanJob(IScanJob job)
        {
            // Only queues the job; the consumer started in OnInitialize performs the scan, and the
            // result returns through Content_ScanComplete.
            mScanQueue.Enqueue(job);
        }

        public void OnShutdown(ApplicationExitingEventArgs arg)
        {
            mScanQueueConsumer.Shutdown();
        }
        #endregion Methods
    }
}

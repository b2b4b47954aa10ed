/*
 * Drives index jobs end to end against the test host and checks what lands in the server store's
 * channels. Each test builds a fresh folder tree or a local web server, creates a channel with
 * index rights, queues a job through IIndexContentService and waits until a Completed status for
 * that job has been recorded. A static subscription collects every status event into mStatuses,
 * keyed by job ID, and Completed polls it from the test thread. Items are then read back from
 * ServerStore and keyed by their path under the scanned folder, or by a key the caller gives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;
using Avail.Plugin;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.App;
using Hydrogen.Net.Core.Events;
using Hydrogen.Net.Core.Events.ChannelEvents;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Helpers;
using Hydrogen.Net.Services;
using Hydrogen.Net.Services.Indexing;
using Hydrogen.Net.Services.Plugins;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Hydrogen.Net.Tests
{
    /// <summary>
    /// Index jobs given to IIndexContentService.ProcessIndexJob run through the
    /// dataflow pipeline and leave their items in the server's channel.
    /// </summary>
    public class IndexingTests
    {
        /// <summary>
        /// Written from the event handler's thread and read by the test thread, so each list is
        /// locked on both sides because List&lt;T&gt; is not thread-safe. Entries are not removed
        /// here, which does no harm since every job gets a new Guid.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, List<IndexJobStatus>> mStatuses = new ConcurrentDictionary<Guid, List<IndexJobStatus>>();

        /// <summary>
        /// A static constructor runs once per application domain, so the subscription is made once
        /// for every test in the class rather than once per test instance.
        /// </summary>
        static IndexingTests()
        {
            EventAggregator.GetEvent<IndexContentStatusChangeEvent>().Subscribe(s =>
            {
                // Under a race GetOrAdd may call the factory twice, but only one list is stored
                // and handed to every caller, so no status is lost.
                var list = mStatuses.GetOrAdd(s.JobID, id => new List<IndexJobStatus>());
                lock (list)
                {
                    list.Add(s);
                }
            });
        }

        [Fact]
        public void FolderJobAddsTheFilteredFilesWithTagsHashesAndStatusEvents()
        {
            // Traced against the assertions below: skip.tmp is dropped by ExtensionExclusions,
            // plan-draft.txt by the exclusion filter because its name ends with draft, and the
            // zero-byte empty.txt is expected to be left out, which leaves deep.txt, model.idxgen
            // and top.txt.
            var root = Tree("folder", "top.txt", "a/b/deep.txt", "a/model.idxgen", "a/skip.tmp", "a/b/plan-draft.txt");
            File.WriteAllBytes(Path.Combine(root, "a", "empty.txt"), new byte[0]);
            // Gives .idxgen files a generator that adds Discipline=Architecture, which
            // model.idxgen is expected to carry.
            TestHost.Get<AddinService>().RegisterTagGenerator(".idxgen", new TagGenerator(false));
            var pathId = Guid.NewGuid();
            var job = Job("Folder job", root);
            job.ExtensionExclusions = new List<string> { ".tmp" };
            job.CanImportFolderTags = true;
            // The dynamic path maps the root to pathId, so a location is expected to read pathId +
            // "/a/b/deep.txt" rather than a file system path; that is why Relative reads
            // OriginalPath first.
            job.DynamicPaths.Add(new DynamicPath { Id = pathId, Path = root });
            job.GlobalTags["Project"] = new List<string> { "P1" };
            job.FilterGroups = new List<IContentFilterGroup> { Group(FilterType.EXCLUSION, Filter(FilterFunction.ENDS_WITH, "draft")) };
            var begun = new ConcurrentQueue<Guid>();
            var ended = new ConcurrentQueue<Guid>();
            // Only sync events for this job's channel are kept, because the aggregator is shared
            // by every test.
            EventAggregator.GetEvent<ObjectBeginSynchronizingEvent>().Subscribe(s => { if (s.ObjectId == job.DestinationChannel.Id) begun.Enqueue(s.SequenceId); });
            EventAggregator.GetEvent<ObjectEndSynchronizingEvent>().Subscribe(s => { if (s.ObjectId == job.DestinationChannel.Id) ended.Enqueue(s.SequenceId); });

            var items = Run(job);

            Assert.Equal(new[] { "a/b/deep.txt", "a/model.idxgen", "top.txt" }, items.Keys.OrderBy(k => k));
            Assert.Equal(pathId + "/a/b/deep.txt", items["a/b/deep.txt"].Locations.Single());
            Assert.Equal(Hash(Path.Combine(root, "a", "model.idxgen")), items["a/model.idxgen"].Avaid);
            // With CanImportFolderTags, each folder between the root and the file adds one Folder
            // tag: deep.txt under a/b gets Folder=a and Folder=b, and top.txt gets none.
            // GlobalTags adds Project=P1 to every item.
            Assert.Equal(new[] { "File Extension=.txt", "Folder=a", "Folder=b", "Project=P1" }, Tags(items["a/b/deep.txt"]));
            Assert.Equal(new[] { "Discipline=Architecture", "File Extension=.idxgen", "Folder=a", "Project=P1" }, Tags(items["a/model.idxgen"]));
            Assert.Equal(new[] { "File Extension=.txt", "Project=P1" }, Tags(items["top.txt"]));

            // Queued and started both report Started at 10; then the one batch and the end.
            var statuses = mStatuses[job.ID].Select(s => s.JobStatus + " " + s.PercentComplete);
            Assert.Equal(new[] { "Started 10", "Started 10", "InProcess 100", "Completed 100" }, statuses);
            // Cached re-reads the persisted jobs file, so this waits for the finished job to be
            // taken out of it.
            Assert.True(SpinWait.SpinUntil(() => !Cached(job.ID), 10000), "the done job stayed in the job cache");
            // The worker ends the sync sequence announced when the job was queued.
            Assert.True(SpinWait.SpinUntil(() => ended.Any(), 10000), "no sync sequence ended");
            // The queues are compared in order, so every sequence that began must have ended, and
            // in the same order.
            Assert.Equal(begun, ended);
        }

        [Fact]
        public void FileWhoseTagGeneratorFailsIsLeftOutAndTheJobCompletes()
        {
            // The .idxfail generator sleeps and then throws, so the test expects that file to be
            // dropped while good.txt is still saved and a Completed status still arrives; Run
            // fails without it.
            var root = Tree("failing", "good.txt", "bad.idxfail");
            TestHost.Get<AddinService>().RegisterTagGenerator(".idxfail", new TagGenerator(true));

            var items = Run(Job("Failing tags", root));

            Assert.Equal(new[] { "good.txt" }, items.Keys);
        }

        [Fact]
        public void GetFileTypesCountsTheExtensionsOfNonEmptyFiles()
        {
            // Expected counts: a.txt and b.TXT both fall under ".txt" (2), so extensions are
            // compared without case; c.dwg gives 1; noext falls under "No Extension"; the
            // zero-byte empty.pdf is not counted.
            var root = Tree("types", "a.txt", "sub/b.TXT", "sub/c.dwg", "noext");
            File.WriteAllBytes(Path.Combine(root, "empty.pdf"), new byte[0]);

            var types = TestHost.Get<IIndexContentService>().GetFileTypes(new List<string> { root });

            Assert.Equal(new Dictionary<string, int> { [".txt"] = 2, [".dwg"] = 1, ["No Extension"] = 1 }, types);
        }

        [Fact]
        public void WebPageJobAddsItemsTitledFromTheirHtmlWithThumbnailUrls()
        {
            // HttpListener needs a port that is free, and its prefix has to end with a slash for
            // Prefixes.Add to accept it.
            var port = TestHost.FreePort();
            var prefix = "http://localhost:" + port + "/";
            var pages = new Dictionary<string, string>
            {
                ["/one.html"] = "<html><head><title>\n\tFirst &amp; page</title><meta property=\"og:image\" content=\"/img/one.png\"></head><body/></html>",
                ["/two.html"] = "<html><head><title>ignored</title><meta property=\"og:title\" content=\"Second page\"></head><body/></html>"
            };
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                // Serve answers on a background thread so it cannot keep the process alive; it
                // returns once the using block closes the listener.
                new Thread(() => Serve(listener, pages)) { IsBackground = true }.Start();
                var job = Job("Web job", prefix + "one.html", prefix + "two.html", prefix + "missing.html");

                // Web items have no path under a folder, so they are keyed by their single
                // location, the page URL.
                var items = Run(job, c => c.Locations.Single());

                // A page answered with an error is titled by its URL, not by the error page.
                Assert.Equal(prefix + "missing.html", items[prefix + "missing.html"].Title);
                // The newline and tab around the title are expected to be trimmed and &amp;
                // decoded.
                Assert.Equal("First & page", items[prefix + "one.html"].Title);
                // The relative og:image "/img/one.png" is expected to be resolved against the page
                // URL into prefix + "img/one.png".
                Assert.Equal(prefix + "img/one.png", items[prefix + "one.html"].Thumbnail.SmallPreview);
                // og:title is expected to win over the <title> element, and a page with no
                // og:image is expected to get no thumbnail.
                Assert.Equal("Second page", items[prefix + "two.html"].Title);
                Assert.Null(items[prefix + "two.html"].Thumbnail);
            }
        }

        [Fact]
        public void FilterSpecificationsCombineWithinAndAcrossGroups()
        {
            var root = Tree("filters", "report.txt", "report.doc", "keep.doc", "keeper.doc", "n42.dat", "nx.dat", "n7.txt",
                "report-old.txt", "report_bak.txt", "archive/report2.txt");
            var job = Job("Filters", root);
            // FILE_TYPE is given as "txt" in one group and as ".dat" in another, so both spellings
            // are expected to work.
            job.FilterGroups = new List<IContentFilterGroup>
            {
                // (type txt AND begins with rep) OR exactly keep OR matches ^n\d+$
                Group(FilterType.INCLUSION, Filter(FilterFunction.FILE_TYPE, "txt"), Filter(FilterFunction.BEGINS_WITH, "rep", FilterAssociation.AND),
                    Filter(FilterFunction.EXACTLY_MATCHING, "keep", FilterAssociation.OR), Filter(FilterFunction.REGULAR_EXPRESSION, @"^n\d+$", FilterAssociation.OR)),
                // and also: type .dat OR containing e
                Group(FilterType.INCLUSION, Filter(FilterFunction.FILE_TYPE, ".dat"), Filter(FilterFunction.CONTAINING, "e", FilterAssociation.OR)),
                // but not: containing old OR ending with bak OR in a folder containing archive
                Group(FilterType.EXCLUSION, Filter(FilterFunction.CONTAINING, "OLD"), Filter(FilterFunction.ENDS_WITH, "bak", FilterAssociation.OR),
                    Filter(FilterFunction.CONTAINING, "archive", FilterAssociation.OR, FilterAppliesTo.FOLDERS_ONLY))
            };

            // Traced, an item must pass every inclusion group and no exclusion group. report.doc,
            // keeper.doc and nx.dat fail the first group. n7.txt passes the first group but fails
            // the second: it is not .dat and has no "e". report-old.txt is excluded by CONTAINING
            // "OLD", so that match is expected to ignore case. report_bak.txt ends with bak, and
            // archive/report2.txt is removed by the folder-only filter.
            var items = Run(job);

            Assert.Equal(new[] { "keep.doc", "n42.dat", "report.txt" }, items.Keys.OrderBy(k => k));
        }

        [Fact]
        public void JobSavesNoMoreItemsThanItsContentThreshold()
        {
            var job = Job("Threshold", Tree("threshold", "1.txt", "2.txt", "3.txt"));
            // This overrides the threshold that Job read from the credentials, so three files must
            // yield two items.
            job.ContentThreshold = 2;

            Assert.Equal(2, Run(job).Count);
        }

        [Fact]
        public void CancelledJobStopsAfterTheBatchInProgress()
        {
            var job = Job("Cancelled", Tree("cancel", Enumerable.Range(0, 25).Select(i => i + ".txt").ToArray()));
            // Cancels at the first batch alert for this channel; the test expects the 10 items of
            // that batch to be saved and none of the other 15.
            EventAggregator.GetEvent<ChannelIndexingAlert>().Subscribe(a =>
            {
                if (a.Channel.Id == job.DestinationChannel.Id)
                {
                    EventAggregator.GetEvent<CancelIndexJobEvent>().Publish(new CancelIndexJobEventArgs(job.ID));
                }
            });
            TestHost.Get<IIndexContentService>().ProcessIndexJob(job);

            // The single worker takes jobs in order, so once the next job is done the cancelled one has ended.
            Run(Job("After cancel", Tree("aftercancel", "x.txt")));

            Assert.Equal(10, ChannelItems(job.DestinationChannel.Id).Count);
            // The job has an entry here because it was reported Started when it was queued; a
            // cancelled job must never report Completed.
            Assert.DoesNotContain(mStatuses[job.ID], s => s.JobStatus == IndexJobStatusEnum.Completed);
        }

        [Fact]
        public void JobWhoseMiddleBatchIsRefusedIsNotReportedComplete()
        {
            var job = Job("Refused", Tree("refused", Enumerable.Range(0, 25).Select(i => i + ".txt").ToArray()));
            var channelId = job.DestinationChannel.Id;
            var batches = 0;
            var completed = false;
            // The right to index is taken away after the first batch and given back after the second.
            EventAggregator.GetEvent<ChannelIndexingAlert>().Subscribe(a =>
            {
                if (a.Channel.Id == channelId)
                {
                    var actions = ++batches == 1 ? new List<string> { "Read" } : new List<string> { "Read", "IndexContent" };
                    // Permissions are keyed by the user ID as a string and hold the names of the
                    // allowed actions.
                    ServerStore.Change(d => d.Channels.Single(c => c.Id == channelId).Permissions[TestHost.UserId.ToString()] = actions);
                }
            });
            // Set if any completion alert arrives for this channel. One refused batch in the
            // middle must be enough to suppress it, even though Run still sees a Completed status.
            EventAggregator.GetEvent<ChannelIndexingCompleteAlert>().Subscribe(a => completed |= a.Channel.Id == channelId);

            Run(job);

            Assert.False(completed);
        }

        [Fact]
        public void ItemsACancelledJobLeftUnsentAreNotTheNextJobs()
        {
            // Uses an execute context directly instead of the service's queue; the assertions
            // right after Execute rely on each job having finished by then.
            var context = new IndexExecuteContext(TestHost.Get<IIndexContentService>());
            var first = Job("Left unsent", Tree("unsent", Enumerable.Range(0, 25).Select(i => i + ".txt").ToArray()));
            var next = Job("Next", Tree("next", "n.txt"));
            IIndexJob remaining = null;
            context.StatusChanged += s =>
            {
                // Cancels first once it reports 0.4 complete, partway through its 25 files.
                if (s.JobID == first.ID && s.PercentComplete == 0.4m)
                {
                    context.CancelJob(first.ID);
                }
                if (s.JobID == next.ID && s.PercentComplete == 0.1m)
                {
                    // What a shutdown during the next job's scan would keep.
                    remaining = context.GetRemainingIndexJob();
                }
            };

            context.Execute(first);
            context.Execute(next);

            // No job is expected to remain once the next job has started, so nothing of the
            // cancelled job carries over.
            Assert.Null(remaining);
            // The next channel must hold only its own n.txt and none of the first job's unsent
            // items.
            Assert.Equal("n.txt", ChannelItems(next.DestinationChannel.Id).Single().Title);
        }

        [Fact]
        public void JobPendingAtShutdownRunsAtTheNextStart()
        {
            var job = Job("Pending", Tree("pending", "p.txt"));
            // A second application domain with the same setup runs its own composition of the
            // program, playing the run before a restart.
            var domain = AppDomain.CreateDomain("before-restart", null, AppDomain.CurrentDomain.SetupInformation);
            // The source and the channel ID cross the domain boundary as strings; the job itself
            // is built inside the other domain.
            domain.SetData("source", job.SourceToScan[0]);
            domain.SetData("channel", job.DestinationChannel.Id.ToString());
            domain.DoCallBack(QueueJobSignedOutAndExit);
            // The job read back has the ID given in the other domain, which is why pending.ID and
            // not job.ID is awaited below; job itself is never processed.
            var pending = IndexJobsFileHelper.Read().PendingIndexJobs.Single(j => j.DestinationChannel.Id == job.DestinationChannel.Id);
            Assert.Equal(job.SourceToScan, pending.SourceToScan);

            // Building a new service over the same dependencies is expected to pick up the pending
            // job from the file and run it without any call to ProcessIndexJob.
            var restarted = new IndexContentService(TestHost.Get<ILoginService>(), TestHost.Get<IChannelService>(),
                TestHost.Get<ISynchronizationService>(), TestHost.Get<IAnalyticsService>(), TestHost.Get<IAddinService>());

            Assert.True(SpinWait.SpinUntil(() => Completed(pending.ID), 60000), "the restored job did not complete");
            Assert.Equal("p.txt", ChannelItems(job.DestinationChannel.Id).Single().Title);
            Assert.True(SpinWait.SpinUntil(() => !Cached(pending.ID), 10000), "the done job stayed in the job cache");
            Assert.Equal(IndexServiceStatusEnum.Completed, restarted.Status);
        }

        /// <summary>
        /// Runs in a separate application domain: a start that is not signed in, so its queued job
        /// stays pending until the application exits.
        /// </summary>
        private static void QueueJobSignedOutAndExit()
        {
            var domain = AppDomain.CurrentDomain;
            // Compose builds a separate service container inside this domain.
            var service = Program.Compose().GetRequiredService<IIndexContentService>();
            var job = new IndexJob
            {
                DestinationChannel = new Channel { Id = Guid.Parse((string)domain.GetData("channel")), Name = "Pending" },
                SourceToScan = { (string)domain.GetData("source") },
                ContentThreshold = 100
            };
            service.ProcessIndexJob(job);
            // The test expects this exit event to write the queued, unstarted job to the pending
            // jobs file.
            EventAggregator.GetEvent<ApplicationExitingEvent>().Publish(new ApplicationExitingEventArgs());
        }

        private static IndexJob Job(string name, params string[] sources)
        {
            // The value is discarded; the property is read only so that it is evaluated before
            // AddChannel and the credentials lookup below.
            _ = TestHost.Provider;
            // The random suffix keeps channel names unique across tests; the channel grants Read
            // and IndexContent.
            var channelId = TestHost.AddChannel(name + " " + Guid.NewGuid().ToString("N"), "Read", "IndexContent");
            return new IndexJob
            {
                DestinationChannel = new Channel { Id = channelId, Name = name },
                SourceToScan = sources.ToList(),
                // The job's creator limits it to the plan's content threshold.
                ContentThreshold = ApplicationContext.LocalCredentials.GetObject<int>("Content.Threshold")
            };
        }

        /// <summary>
        /// Runs the job to its completion and answers the channel's items by their path under the
        /// job's folder (or by the given key).
        /// </summary>
        private static Dictionary<string, ContentRecord> Run(IndexJob job, Func<ContentRecord, string> key = null)
        {
            TestHost.Get<IIndexContentService>().ProcessIndexJob(job);
            // Waits up to 60 s; Completed polls the statuses gathered by the static subscription.
            Assert.True(SpinWait.SpinUntil(() => Completed(job.ID), 60000), "the job did not complete");
            var root = job.SourceToScan[0];
            // ToDictionary throws on a duplicate key, so two items with the same path also fail
            // the test.
            return ChannelItems(job.DestinationChannel.Id).ToDictionary(key ?? (c => Relative(root, c)));
        }

        private static bool Completed(Guid jobId)
        {
            List<IndexJobStatus> list;
            // No entry yet means no status has arrived for this job.
            if (!mStatuses.TryGetValue(jobId, out list))
            {
                return false;
            }
            lock (list)
            {
                return list.Any(s => s.JobStatus == IndexJobStatusEnum.Completed);
            }
        }

        private static bool Cached(Guid jobId)
        {
            return IndexJobsFileHelper.Read().PendingIndexJobs.Any(j => j.ID == jobId);
        }

        private static List<ContentRecord> ChannelItems(Guid channelId)
        {
            return ServerStore.Read(d => d.Content.Where(c => c.ChannelIds.Contains(channelId)).ToList());
        }

        private static string Relative(string root, ContentRecord content)
        {
            // OriginalPath is preferred because items under a dynamic path keep pathId-based
            // locations. Example: root R and path R\a\b\deep.txt lose R and one separator to give
            // a\b\deep.txt, which becomes a/b/deep.txt.
            var path = content.Metadata.SelectMany(m => m.Collection).FirstOrDefault(m => m.Key == "OriginalPath")?.Value ?? content.Locations.Single();
            return path.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
        }

        private static string[] Tags(ContentRecord content)
        {
            // Ordinal order keeps the expected arrays fixed whatever the culture: Discipline, File
            // Extension, Folder=a, Project.
            return content.Parameters.Select(p => p.Key + "=" + p.Value).OrderBy(t => t, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// A fresh folder holding the given files, each with its own content.
        /// </summary>
        private static string Tree(string name, params string[] files)
        {
            // Takes the directory part of the path that PathOf builds, giving a new folder named
            // with a Guid under indexing.
            var root = Path.GetDirectoryName(TestHost.PathOf("indexing", name + "-" + Guid.NewGuid().ToString("N"), "x"));
            foreach (var file in files)
            {
                var path = Path.Combine(root, file.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The content is the file name plus a new Guid, so no file is empty and each file
                // hashes differently.
                File.WriteAllText(path, file + " " + Guid.NewGuid());
            }
            return root;
        }

        private static string Hash(string path)
        {
            using (var sha = SHA256.Create())
            {
                // Base64 of the SHA-256 of the file's bytes, the form the folder test expects in
                // Avaid.
                return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path)));
            }
        }

        private static ContentFilterGroup Group(FilterType type, params IndexFilter[] filters)
        {
            return new ContentFilterGroup { Type = type, Filters = filters.ToList() };
        }

        private static IndexFilter Filter(FilterFunction function, string parameter, FilterAssociation previous = FilterAssociation.NONE,
            FilterAppliesTo appliesTo = FilterAppliesTo.FILES_ONLY)
        {
            // PreviousAssociation joins this filter to the one before it in the group; the first
            // filter of a group uses NONE.
            return new IndexFilter { Function = function, Parameter = parameter, PreviousAssociation = previous, AppliesTo = appliesTo };
        }

        private static void Serve(HttpListener listener, Dictionary<string, string> pages)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks until a request arrives and throws once the listener is
                    // closed, which ends the thread.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string page;
                var found = pages.TryGetValue(context.Request.Url.AbsolutePath, out page);
                // An unknown path gets a 404 page with its own title, so the web test can tell
                // whether the error page supplied an item's title.
                var body = Encoding.UTF8.GetBytes(page ?? "<html><head><title>Error response</title></head><body/></html>");
                context.Response.StatusCode = found ? 200 : 404;
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Registered per extension through RegisterTagGenerator; mFails chooses between throwing
        /// and returning the single Discipline tag.
        /// </summary>
        private class TagGenerator : ITagGenerator
        {
            private readonly bool mFails;

            public TagGenerator(bool fails)
            {
                mFails = fails;
            }

            public IEnumerable<KeyValuePair<string, string>> GenerateTags(string filePath)
            {
                if (mFails)
                {
                    // A slow add-in: the stages before it have completed when its item fails.
                    Thread.Sleep(500);
                    throw new IOException("cannot read " + filePath);
                }
                return new[] { new KeyValuePair<string, string>("Discipline", "Architecture") };
            }
        }
    }
}

/*
 * Runs the scan and hashing services through TestHost and checks what they leave behind: events on
 * the aggregator, content records in ServerStore and rows in the SQLite job table. Each scan test
 * writes a file of random bytes and hashes it with Hasher. It then registers content with that
 * hash as its avaid at an old path, moves the file, starts a scan, and collects the matching
 * ContentScanComplete events in a blocking collection. The hashing tests queue jobs through the
 * service or its repository. They then poll the job table read-only, through Rows and WaitUntil,
 * until rows appear, change their in-process flag or disappear. Each test uses folders named with
 * a fresh Guid so that files from other tests stay out of its way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.Core.Events.ContentEvents;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Core.Utilities;
using Hydrogen.Net.Services;
using Xunit;

namespace Hydrogen.Net.Tests
{
    /// <summary>
    /// ScanService finds moved content by its hash; HashingService hashes queued
    /// files from its SQLite job table and sends the hashes to the server.
    /// </summary>
    public class ScanHashingTests
    {
        /// <summary>
        /// Upper bound for every wait in this class: event takes, the polling loop of the hashing
        /// test and WaitUntil, so background work that never finishes fails a test instead of
        /// hanging it.
        /// </summary>
        private static readonly TimeSpan WAIT = TimeSpan.FromSeconds(40);

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MovedFileIsFoundInSiblingFolderAndAnnouncedWithItsNewPath(bool inChannel)
        {
            // The Guid in "N" format (32 hex digits, no hyphens) gives each run its own folder
            // tree, so files of earlier runs are not found by the search.
            var folder = "scan-" + Guid.NewGuid().ToString("N");
            var oldPath = WriteFile(TestHost.PathOf(folder, "a", "model.rvt"));
            // The hash is taken before the move; the moved file has the same bytes, so the scan
            // can match it by this hash.
            var avaid = new Hasher().ComputeHash(new FileInfo(oldPath));
            var newPath = TestHost.PathOf(folder, "b", "model.rvt");
            // The content is registered at the old path, so after the move its recorded location
            // no longer exists.
            var (content, channel) = ContentAt("moved model", avaid, oldPath);
            File.Move(oldPath, newPath);
            var settings = TestHost.Get<ISettingsService>();
            // The new path is marked bad before the scan, so the later IsBadPath check shows that
            // finding the file there clears the mark.
            settings.AddBadPath(newPath);
            // The subscription is made before the scan starts, so an event raised quickly is not
            // missed.
            var results = Announcements(avaid);
            // An item without a channel (a palette's item) is scanned with none.
            channel = inChannel ? channel : null;

            TestHost.Get<IScanService>().BeginScanForContent(content, channel);

            // TryTake blocks for up to WAIT; the found event carries the old location as BadPath,
            // and the new location and file name.
            Assert.True(results.TryTake(out var found, WAIT), "no ContentScanComplete");
            Assert.True(found.IsFound);
            Assert.Equal(oldPath, found.BadPath);
            Assert.Equal(newPath, found.NewPath);
            Assert.Equal("model.rvt", found.NewTitle);
            Assert.False(settings.IsBadPath(newPath));
            // Only a found file indexed again into a channel takes the place of the old location.
            Assert.Equal(!inChannel, ServerStore.Read(d => d.Content.First(c => c.Avaid == avaid).Locations.Contains(oldPath)));

            // A repeat request is answered at once from the found cache, after the found file's hash is checked.
            TestHost.Get<IScanService>().BeginScanForContent(content, channel);
            // With TimeSpan.Zero, TryTake does not wait, so the event must already be in the
            // collection when BeginScanForContent returns, which is what an answer from the cache
            // gives.
            Assert.True(results.TryTake(out var again, TimeSpan.Zero), "the repeat was not answered from the cache");
            Assert.True(again.IsFound);
            Assert.Equal(newPath, again.NewPath);
        }

        [Fact]
        public void TwoQueuedScansOfAMovedFileAreBothAnnounced()
        {
            var folder = "twice-" + Guid.NewGuid().ToString("N");
            var oldPath = WriteFile(TestHost.PathOf(folder, "a", "twice.rvt"));
            var avaid = new Hasher().ComputeHash(new FileInfo(oldPath));
            var (content, _) = ContentAt("twice", avaid, oldPath);
            File.Move(oldPath, TestHost.PathOf(folder, "b", "twice.rvt"));
            var results = Announcements(avaid);

            // The second scan is queued before the first completes.
            TestHost.Get<IScanService>().BeginScanForContent(content, null);
            // Both scans must produce their own found event, so a request queued behind a running
            // one must not be dropped or merged.
            TestHost.Get<IScanService>().BeginScanForContent(content, null);

            // Each TryTake waits separately for up to WAIT, so the second event may arrive well
            // after the first.
            Assert.True(results.TryTake(out var first, WAIT) && first.IsFound, "the first scan was not announced found");
            Assert.True(results.TryTake(out var second, WAIT) && second.IsFound, "the second scan was not announced found");
        }

        [Fact]
        public void MissingFileIsAnnouncedNotFoundAndRepeatsAreAnsweredFromTheCache()
        {
            var folder = "gone-" + Guid.NewGuid().ToString("N");
            // Nothing is ever written at this path; the only copy lies in the sibling "-elsewhere"
            // folder, which the test expects the search not to reach.
            var lostPath = TestHost.PathOf(folder, "a", "lost.rvt");
            var elsewhere = WriteFile(TestHost.PathOf(folder + "-elsewhere", "lost.rvt"));
            // The avaid comes from the existing copy, so it is the hash of a real file that simply
            // cannot be found.
            var avaid = new Hasher().ComputeHash(new FileInfo(elsewhere));
            var (content, channel) = ContentAt("lost model", avaid, lostPath);
            var results = Announcements(avaid);

            TestHost.Get<IScanService>().BeginScanForContent(content, channel);

            Assert.True(results.TryTake(out var notFound, WAIT), "no ContentScanComplete");
            Assert.False(notFound.IsFound);
            Assert.Equal(lostPath, notFound.BadPath);

            // The file now lies where a new search would find it, but the not-found cache answers at once.
            File.Move(elsewhere, TestHost.PathOf(folder, "b", "lost.rvt"));
            TestHost.Get<IScanService>().BeginScanForContent(content, channel);
            Assert.True(results.TryTake(out var cached, TimeSpan.Zero), "the repeat was not answered at once");
            Assert.False(cached.IsFound);
            // A not-found answer from the cache gives the lost path itself as NewPath.
            Assert.Equal(lostPath, cached.NewPath);
        }

        [Fact]
        public void BufferedFilesAreStoredHashedAndTheirHashesReachTheServer()
        {
            // 8 << 20 is 8,388,608 bytes (8 MiB), far above the 4096-byte default of WriteFile.
            var path = WriteFile(TestHost.PathOf("hash-" + Guid.NewGuid().ToString("N"), "big.dat"), 8 << 20);
            var hash = new Hasher().ComputeHash(new FileInfo(path));
            var id = TestHost.AddContent("hashed", path);
            var hashing = TestHost.Get<HashingService>();

            hashing.AddToHashJobBuffer(path);

            // The job row may be deleted soon after hashing, so the loop records whether it was
            // ever seen while it waits for the server to hold the hash, checking every 10 ms.
            var stored = false;
            var deadline = DateTime.UtcNow + WAIT;
            while (ServerStore.Read(d => d.Content.First(c => c.Id == id).Avaid) != hash && DateTime.UtcNow < deadline)
            {
                stored |= Rows().ContainsKey(path);
                Thread.Sleep(10);
            }
            Assert.True(stored, "the job never reached the job table");
            Assert.Equal(hash, ServerStore.Read(d => d.Content.First(c => c.Id == id).Avaid));
            // Once the hash has been sent, the job must leave the table.
            Assert.True(WaitUntil(() => !Rows().ContainsKey(path)), "the job stayed in the table");
        }

        [Fact]
        public void JobsOfVanishedFilesAreDeletedAndFailedHashesAreQueuedAgain()
        {
            var folder = "hash-" + Guid.NewGuid().ToString("N");
            var vanished = TestHost.PathOf(folder, "vanished.dat");
            var unreadable = TestHost.PathOf(folder, "folder.dat");
            // A directory at a ".dat" path exists but cannot be read as a file, so its hashing
            // fails.
            Directory.CreateDirectory(unreadable);
            var hashing = TestHost.Get<HashingService>();

            // Jobs are written directly to the table as not in process, as queued jobs the running
            // service picks up by itself.
            hashing.SqliteClient.HashJobRepository.InsertJob(new HashJob { Location = vanished, InProcess = false });
            hashing.SqliteClient.HashJobRepository.InsertJob(new HashJob { Location = unreadable, InProcess = false });

            // No file was ever created at this path, so its job is expected to be deleted rather
            // than hashed.
            Assert.True(WaitUntil(() => !Rows().ContainsKey(vanished)), "the vanished file's job stayed");
            // A folder cannot be read as a file: the claimed (in process) job comes back as a new one.
            Assert.True(WaitUntil(() => Rows().TryGetValue(unreadable, out var inProcess) && inProcess), "the job was never claimed");
            Assert.True(WaitUntil(() => Rows().TryGetValue(unreadable, out var inProcess) && !inProcess), "the failed job was not queued again");
            // With the folder gone, the queued-again job now takes the vanished-file route and is
            // deleted.
            Directory.Delete(unreadable);
            Assert.True(WaitUntil(() => !Rows().ContainsKey(unreadable)), "the job of the removed folder stayed");
        }

        [Fact]
        public void AbandonedInProcessJobsAreHashedAtStart()
        {
            var path = WriteFile(TestHost.PathOf("hash-" + Guid.NewGuid().ToString("N"), "left.dat"));
            var hash = new Hasher().ComputeHash(new FileInfo(path));
            var id = TestHost.AddContent("left over", path);
            var running = TestHost.Get<HashingService>();
            // A row already marked in process simulates a job claimed by a run that ended before
            // finishing it.
            running.SqliteClient.HashJobRepository.InsertJob(new HashJob { Location = path, InProcess = true });

            // A second service built on the same content service; Start is expected to take up the
            // abandoned job.
            var restarted = new HashingService(TestHost.Get<IContentService>());
            restarted.Start();
            try
            {
                // Checked as soon as Start returns: the abandoned row is already gone, so Start
                // deals with in-process rows before it returns.
                Assert.False(Rows().ContainsKey(path));
                Assert.True(WaitUntil(() => ServerStore.Read(d => d.Content.First(c => c.Id == id).Avaid) == hash), "the hash did not reach the server");
            }
            finally
            {
                // Stopped in finally so that the second instance does not keep working during
                // later tests when an assertion fails.
                restarted.Stop();
            }
        }

        /// <summary>
        /// Random bytes make files from different tests almost certainly hash differently, so one
        /// test's scan does not match another's file.
        /// </summary>
        private static string WriteFile(string path, int size = 4096)
        {
            var bytes = new byte[size];
            new Random().NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// A content item at the path in a new channel of the user, read back through the services.
        /// </summary>
        private static (IContent, IChannel) ContentAt(string title, string avaid, string path)
        {
            // Each content item gets a channel of its own, named after its title.
            var channelId = TestHost.AddChannel("scan " + title, "IndexContent");
            var id = TestHost.AddContent(title, path, channelId);
            // The avaid is set on the server record before the content is read back, so the
            // returned IContent carries it.
            ServerStore.Change(d => d.Content.First(c => c.Id == id).Avaid = avaid);
            // The helper is synchronous, so it blocks on the async service calls with
            // GetAwaiter().GetResult().
            var content = TestHost.Get<IContentService>().GetAsync(id).GetAwaiter().GetResult();
            var channel = TestHost.Get<IChannelService>().GetChannelAsync(channelId).GetAwaiter().GetResult();
            return (content, channel);
        }

        private static BlockingCollection<ContentEventArgs> Announcements(string avaid)
        {
            var results = new BlockingCollection<ContentEventArgs>();
            // Only events for this avaid are added, so scans by other tests do not reach this
            // collection.
            EventAggregator.GetEvent<ContentScanComplete>().Subscribe(args =>
            {
                if (args.Avaid == avaid)
                {
                    results.Add(args);
                }
            });
            return results;
        }

        /// <summary>
        /// The job table in DefferedHashing.db, read at once: location to in process.
        /// </summary>
        private static Dictionary<string, bool> Rows()
        {
            var rows = new Dictionary<string, bool>();
            // The database path is built from the PROGRAMDATA variable; if it is unset,
            // Path.Combine gets null and throws ArgumentNullException.
            var path = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA"), "Avail", "DefferedHashing.db");
            // The connection is opened read-only, so these checks never write to the table the
            // service is using.
            using (var connection = new SQLiteConnection("Data Source=" + path + ";Read Only=True"))
            using (var command = new SQLiteCommand("SELECT location, in_process FROM content_hash_jobs", connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // in_process is stored as an integer; 1 reads as true and any other value
                        // as false, and with duplicate locations the last row read wins.
                        rows[reader.GetString(0)] = reader.GetInt64(1) == 1;
                    }
                }
            }
            return rows;
        }

        private static bool WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow + WAIT;
            // The condition is checked before any sleep, so a condition that already holds returns
            // at once; otherwise it is polled every 20 ms until WAIT runs out.
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Events.ContentEvents;
using Hydrogen.Net.Core.Exceptions;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Core.Utilities;

namespace Hydrogen.Net.Services.Scanning
{
    /// <summary>
    /// Runs one scan job: looks for the file whose hash is the content's Avaid around the location
    /// that was lost, tells the server of a found file (its bad location removed, the file indexed
    /// again into the channel; with no channel neither) and announces the result on OnScanComplete.
    /// </summary>
    public class ScanExecute
    {
        public static event EventHandler<ContentEventArgs> OnScanComplete;

        private readonly Hasher mHasher = new Hasher();
        private readonly IIndexContentService mIndexContentService;
        private readonly IContentService mContentService;
        private readonly ScanService mScanService;

        public ScanExecute(IIndexContentService indexContentService, IContentService contentService, ScanService scanService)
        {
            mIndexContentService = indexContentService;
            mContentService = contentService;
            mScanService = scanService;
        }

        public void Execute(IScanJob scanJob)
        {
            var job = (ScanJob)scanJob;
            // The file was found before: it only has to be indexed again.
            if (job.ProcessIndex)
            {
                Reindex(job, job.GoodPath);
                return;
            }

            var found = FindFile(job.Avaid, job.LocationToScan);
            var args = new ContentEventArgs { Avaid = job.Avaid, BadPath = job.LocationToScan, IsFound = found != null };
            if (found != null)
            {
                args.NewPath = found;
                args.NewTitle = Path.GetFileName(found);
                // With no channel there is nothing to index into, so the item keeps its location.
                if (job.DestinationChannel != null)
                {
                    mContentService.RemoveInvalidContentLocationAsync(job.Avaid, job.LocationToScan).Wait();
                }
                Reindex(job, found);
                mScanService.SettingsService.MarkPathAsGood(found);
            }

            OnScanComplete?.Invoke(this, args);
        }

        private void Reindex(ScanJob job, string path)
        {
            if (job.DestinationChannel == null)
            {
                return;
            }

            mIndexContentService.ProcessIndexJob(new IndexJob
            {
                SourceToScan = new List<string> { path },
                DestinationChannel = job.DestinationChannel,
                ContentThreshold = 1
            });
        }

        /// <summary>
        /// Searches the folder above the lost file's folder (so the folder itself and its siblings),
        /// or the nearest folder above it that still exists, for a file with the same extension and
        /// the content's hash.
        /// </summary>
        private string FindFile(string avaid, string lostPath)
        {
            var folder = Path.GetDirectoryName(lostPath);
            var parent = Path.GetDirectoryName(folder);
            if (!string.IsNullOrEmpty(parent) && parent != Path.GetPathRoot(parent))
            {
                folder = parent;
            }

            while (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                folder = Path.GetDirectoryName(folder);
            }

            if (string.IsNullOrEmpty(folder))
            {
                return null;
            }

            return EnumerateFiles(folder, "*" + Path.GetExtension(lostPath)).FirstOrDefault(file => HashEquals(avaid, file));
        }

        private bool HashEquals(string avaid, string file)
        {
            try
            {
                return mHasher.ComputeHash(new FileInfo(file)) == avaid;
            }
            catch (HashException)
            {
                return false;
            }
        }

        private static IEnumerable<string> EnumerateFiles(string folder, string pattern)
        {
            var folders = new Stack<string>(new[] { folder });
            while (folders.Count > 0)
            {
                var current = folders.Pop();
                string[] files, subFolders;
                try
                {
                    files = Directory.GetFiles(current, pattern);
                    subFolders = Directory.GetDirectories(current);
                }
                catch (Exception)
                {
                    // Folders that cannot be read are skipped.
                    continue;
                }

                foreach (var file in files)
                {
                    yield return file;
                }

                foreach (var subFolder in subFolders)
                {
                    folders.Push(subFolder);
                }
            }
        }
    }
}

/*
 * BuildBlock wraps HarvestFolders of a new instance in a bounded, parallel TransformBlock.
 * HarvestFolders adds tags to the item's Tags bag and always returns the same item. On an
 * exception it sets the item's status to Error instead of throwing, so the item keeps flowing
 * downstream with HasError set, rather than faulting the block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks.Dataflow;
using AVAIL.Infrastructure.Interfaces;
using Common.Logging;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    /// <summary>
    /// Adds a "Folder" tag for each folder between the crawled root and the file, e.g. a file
    /// root\a\b\f.txt gets the tags a and b.
    /// </summary>
    public class PipelineHarvestFolderStructure
    {
        private static readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");

        private const string FOLDER_TAG_KEY = "Folder";

        static public TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>> BuildBlock()
        {
            return new TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>,
                    IndexPipelineItem<FileInfo, DirectoryInfo>>(
                        new PipelineHarvestFolderStructure().HarvestFolders,
                        new ExecutionDataflowBlockOptions
                        {
                            NameFormat = "Transform Folder Tags",
                            BoundedCapacity = 10,
                            MaxDegreeOfParallelism = 20,
                            MaxMessagesPerTask = 20,
                        });
        }

        public IndexPipelineItem<FileInfo, DirectoryInfo> HarvestFolders(IndexPipelineItem<FileInfo, DirectoryInfo> item)
        {
            try
            {
                // With no root, the item passes on unchanged.
                if (item.RootDirectory == null)
                {
                    return item;
                }

                // The comparison below uses ordinal, case-sensitive string equality, after
                // trailing separators are trimmed on both sides. Example: with root C:\data and
                // file C:\data\a\b\f.txt, the walk starts at b, then meets a and inserts it in
                // front, giving [a, b]. It stops at C:\data.
                var root = TrimSeparators(item.RootDirectory.FullName);
                var folders = new List<string>();
                var directory = item.FileInfo.Directory;

                // Walks up from the file's folder; a file outside the root gets no folder tags.
                while (directory != null && TrimSeparators(directory.FullName) != root)
                {
                    folders.Insert(0, directory.Name);
                    directory = directory.Parent;
                }

                // A null directory means the walk passed the top of the path without meeting the
                // root, so no tags are added.
                if (directory != null)
                {
                    // The HashSet drops repeated names, so root\x\x\f.txt gives a single tag x.
                    foreach (var folder in new HashSet<string>(folders))
                    {
                        item.Tags.Add(new Tuple<string, string>(FOLDER_TAG_KEY, folder));
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Debug(e);
                item.ErrorMessage = e.Message;
                item.Status = CreateContentStatus.Error;
            }

            return item;
        }

        private static string TrimSeparators(string path)
        {
            var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A path made only of separators, such as "/", would trim to empty, so it is kept as
            // it is. "C:\" becomes "C:" on both sides, so comparisons stay consistent.
            return trimmed.Length == 0 ? path : trimmed;
        }
    }
}

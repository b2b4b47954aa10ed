/*
 * Crawls paths posted as strings through a TPL Dataflow network and emits one pipeline item per
 * non-empty file it finds. Init wires the chain: each path becomes a FileInfo or a DirectoryInfo,
 * and single files are wrapped directly. Directories are walked depth-first, and every folder that
 * can be listed, paired with its crawl root, is expanded into its files. Both streams meet at
 * BroadcastBlock, which offers each item to AccumulatorBlock and FileCounterBlock, and only items
 * whose extension is not excluded go on to SourceBlock.
 */
using Common.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
	internal sealed class PipelineDirectoryCrawler : PipelineCrawler<string, FileInfo, DirectoryInfo>
	{
		private static readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");
		private static readonly ILog INDEX_LOG = LogManager.GetLogger("ContentIndexing");

		/// <summary>
		/// Incremented with Interlocked in CountFiles, so concurrent calls do not lose counts.
		/// </summary>
		private int mFilesSeen;

		private TransformBlock<string, FileSystemInfo> mTransformer;
		private BufferBlock<FileSystemInfo> mFileSystemBuffer;
		private TransformBlock<FileSystemInfo, DirectoryInfo> mDirectoryTransformer;
		private TransformBlock<FileSystemInfo, IndexPipelineItem<FileInfo, DirectoryInfo>> mFileTransformer;

		private TransformManyBlock<DirectoryInfo, Tuple<DirectoryInfo, DirectoryInfo>> mDirectoryTraversal;
		private TransformManyBlock<Tuple<DirectoryInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>> mDirectoryToFilesInfo;

		public PipelineDirectoryCrawler()
		{
			Init();
		}

		public PipelineDirectoryCrawler(IEnumerable<string> extensionExclusions, int contentThreshold) : base(extensionExclusions, contentThreshold)
		{
			Init();
		}

		/// <summary>
		/// Init links the base's TargetBlock, BroadcastBlock, AccumulatorBlock, FileCounterBlock
		/// and SourceBlock, so every constructor calls it; the base constructor always finishes
		/// before this body runs.
		/// </summary>
		public PipelineDirectoryCrawler(ITargetBlock<IndexPipelineItem<FileInfo, DirectoryInfo>> destBlock) : base(destBlock)
		{
			Init();
		}

		public override string ToString()
		{
			var ret = new System.Text.StringBuilder();
			ret.AppendLine($"FileCount:{FileCount}");

			ret.AppendLine($"Extensions:");
			foreach (var item in Extensions)
				ret.AppendLine($"           \t{item.Key} : {item.Value}");

			return ret.ToString();
		}

		public override void PropagateExtension(FileInfo fi)
		{
			// Zero-byte files are left out of the counts, just as the crawl itself drops them.
			if (fi.Length == 0) { return; }

			// Lower-casing merges ".TXT" and ".txt" into a single ".txt" count, and files without
			// an extension are counted under "No Extension".
			var extension = fi.Extension.ToLowerInvariant();
			if (string.IsNullOrEmpty(extension)) { extension = "No Extension"; }

			if (Extensions.ContainsKey(extension))
			{
				Extensions[extension]++;
			}
			else
			{
				Extensions.Add(extension, 1);
			}
		}

		private void Init()
		{
			mTransformer = new TransformBlock<string, FileSystemInfo>(x => TransformStringToFileSystemInfo(x));
			mFileSystemBuffer = new BufferBlock<FileSystemInfo>();
			mDirectoryTransformer = new TransformBlock<FileSystemInfo, DirectoryInfo>(x => TransformToDirectoryInfo(x));

			mFileTransformer = new TransformBlock<FileSystemInfo, IndexPipelineItem<FileInfo, DirectoryInfo>>(x => TransformToFileInfo(x));

			mDirectoryTraversal = new TransformManyBlock<DirectoryInfo, Tuple<DirectoryInfo, DirectoryInfo>>(x => GetSubDirectories(x));
			mDirectoryToFilesInfo = new TransformManyBlock<Tuple<DirectoryInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>>(x => GetFiles(x));

			var linkOptions = new DataflowLinkOptions { PropagateCompletion = true };

			TargetBlock.LinkTo(mTransformer, linkOptions);

			// Zero-byte files come back as null. The filtered link skips them, and the unfiltered
			// NullTarget link after it discards them, because a message that no target accepts
			// would stay at the head of the output and stall the block.
			mTransformer.LinkTo(mFileSystemBuffer, linkOptions, x => x != null);
			mTransformer.LinkTo(DataflowBlock.NullTarget<FileSystemInfo>());

			// The buffer routes by runtime type: folders go to traversal and files go straight to
			// wrapping.
			mFileSystemBuffer.LinkTo(mDirectoryTransformer, linkOptions, t => t is DirectoryInfo);
			mFileSystemBuffer.LinkTo(mFileTransformer, linkOptions, t => t is FileInfo);

			mDirectoryTransformer.LinkTo(mDirectoryTraversal, linkOptions);
			mDirectoryTraversal.LinkTo(mDirectoryToFilesInfo, linkOptions);

			// Files from single paths and files found by the crawl both feed BroadcastBlock.
			new ISourceBlock<IndexPipelineItem<FileInfo, DirectoryInfo>>[] { mFileTransformer, mDirectoryToFilesInfo }.LinkTo(BroadcastBlock, true);
			BroadcastBlock.LinkTo(AccumulatorBlock, linkOptions);
			BroadcastBlock.LinkTo(FileCounterBlock, linkOptions);

			// Excluded items are dropped only here, after the accumulator and the counter have
			// seen them. Link order matters, because the filtered link is offered each item first.
			FileCounterBlock.LinkTo(SourceBlock, linkOptions, t => !t.IsExcluded);
			FileCounterBlock.LinkTo(DataflowBlock.NullTarget<IndexPipelineItem<FileInfo, DirectoryInfo>>());
		}

		private IndexPipelineItem<FileInfo, DirectoryInfo> CountFiles(IndexPipelineItem<FileInfo, DirectoryInfo> input)
		{
			Interlocked.Increment(ref mFilesSeen);
			return input;
		}

		private IEnumerable<IndexPipelineItem<FileInfo, DirectoryInfo>> GetFiles(Tuple<DirectoryInfo, DirectoryInfo> dirInfo)
		{
			var ret = new ConcurrentBag<IndexPipelineItem<FileInfo, DirectoryInfo>>();

			// Files are wrapped in parallel, so ConcurrentBag is needed for the adds, and the
			// output order does not follow the directory listing.
			Parallel.ForEach(dirInfo.Item2.GetFiles().Where(x=>x.Length > 0), (item) =>
			{
				ret.Add(new IndexPipelineItem<FileInfo, DirectoryInfo>
				{
					RootDirectory = dirInfo.Item1,
					FileInfo = item,
					IsExcluded = ExtensionExclusions.Contains(item.Extension.ToLowerInvariant()),
					IsDirectory = false
				});
			});

			return ret;
		}

		private IEnumerable<Tuple<DirectoryInfo, DirectoryInfo>> GetSubDirectories(DirectoryInfo dirInfo)
		{
			return new ConcurrentBag<Tuple<DirectoryInfo, DirectoryInfo>>(GetSubfolders(dirInfo));
		}

		private static IEnumerable<Tuple<DirectoryInfo, DirectoryInfo>> GetSubfolders(DirectoryInfo root)
		{
			// This is a stack-based walk: each popped folder pushes its children, so the whole
			// tree is visited depth-first without recursion.
			var dirStack = new Stack<DirectoryInfo>();
			var ret = new List<Tuple<DirectoryInfo, DirectoryInfo>>();

			dirStack.Push(root);

			while (dirStack.Count != 0)
			{
				var folderInfo = dirStack.Pop();
				if (folderInfo == null) { continue; }

				DirectoryInfo[] subFolders = null;

				// If a folder's children cannot be listed, the error is logged and subFolders
				// stays null, so that folder gets no tuple and its files are never enumerated.
				try
				{
					subFolders = folderInfo.GetDirectories("*", SearchOption.TopDirectoryOnly);
					foreach (var subFolder in subFolders)
						dirStack.Push(subFolder);
				}
				catch (Exception ex)
				{
					INDEX_LOG.WarnFormat("Error accessing folder. Error Message:{0}, FileName:{1}", ex.Message, folderInfo.FullName);
				}

				// The root itself is included. For example, root A with one subfolder B yields (A,
				// A) and (A, B).
				if (subFolders != null)
					ret.Add(new Tuple<DirectoryInfo, DirectoryInfo>(root, folderInfo));
			}

			return ret;
		}

		private FileSystemInfo TransformStringToFileSystemInfo(string path)
		{
			// A path that is a file wins over a directory. A path that is neither throws, and the
			// exception faults this transform block.
			if (File.Exists(path))
			{
				var fi = new FileInfo(path);

				if (fi.Length > 0)
					return fi;
				else
				{
					INDEX_LOG.WarnFormat("Path: {0} was not indexed because it is a 0 byte sized file.", path);
					return null;
				}
			}

			if (Directory.Exists(path))
			{
				return new DirectoryInfo(path);
			}

			throw new ArgumentException(string.Format("Path:{0} is not a valid argument to the DirectoryCrawler", path));
		}

		private DirectoryInfo TransformToDirectoryInfo(FileSystemInfo fsi)
		{
			return fsi as DirectoryInfo;
		}

		private IndexPipelineItem<FileInfo, DirectoryInfo> TransformToFileInfo(FileSystemInfo fsi)
		{
			return new IndexPipelineItem<FileInfo, DirectoryInfo>
			{
				RootDirectory = new DirectoryInfo(((FileInfo)fsi).DirectoryName),
				FileInfo = (FileInfo)fsi,
				IsExcluded = ExtensionExclusions.Contains(fsi.Extension.ToLowerInvariant()),
				IsDirectory = false
			};
		}
	}
}

/*
 * Rewrites each file path that falls under a configured dynamic path, so that the resolved prefix
 * is replaced by that dynamic path's Id. BuildBlock wraps one instance's ModifyDynamicPath in a
 * bounded, parallel TransformBlock. Dynamic paths are tried in list order, and the first whose
 * expanded path prefixes the file's full name wins.
 */
using AVAIL.Infrastructure.Interfaces;
using Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks.Dataflow;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
	internal class PipelineDynamicPathModifier<TFile, TDir>
	{
		private static readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");
		private IList<IDynamicPath> mDynamicPaths;

		private PipelineDynamicPathModifier(IList<IDynamicPath> dynamicPaths)
		{
			mDynamicPaths = dynamicPaths;
		}

		public static TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>> BuildBlock(IList<IDynamicPath> dynamicPaths)
		{
			// With BoundedCapacity 10, the block declines or postpones offers once ten items are
			// buffered, which holds back upstream producers.
			var blockOptions = new ExecutionDataflowBlockOptions
			{
				NameFormat = "Transform Dynamic Paths",
				BoundedCapacity = 10,
				MaxDegreeOfParallelism = 20,
				MaxMessagesPerTask = 20
			};

			return new TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>>(new PipelineDynamicPathModifier<FileInfo, DirectoryInfo>(dynamicPaths).ModifyDynamicPath, blockOptions);
		}

		public IndexPipelineItem<FileInfo, DirectoryInfo> ModifyDynamicPath(IndexPipelineItem<FileInfo, DirectoryInfo> item)
		{
			try
			{
				foreach (var dynamicPath in mDynamicPaths)
				{
					//Get Dynamic Path
					var resolvedDynamicPath = Environment.ExpandEnvironmentVariables(dynamicPath.Path);

					//Check to see if the file path starts with the dynamic path
					if (item.FileInfo.FullName.StartsWith(resolvedDynamicPath))
					{
						// Escaping makes backslashes and dots match literally, and a count of 1
						// replaces only the first match, which StartsWith has shown is the prefix.
						// For example, C:\Data\a.txt under C:\Data becomes the Id's text followed
						// by \a.txt.
						var regEx = new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(resolvedDynamicPath));
						item.DynamicPath = regEx.Replace(item.FileInfo.FullName, dynamicPath.Id.ToString(), 1);

						break;
					}
				}
			}
			catch (Exception ex)
			{
				LOG.Debug(ex);
				item.Status = CreateContentStatus.FileError;
			}
			return item;
		}
	}
}

/*
 * Tags each file item with its lower-cased extension under "File Extension", using "No Extension"
 * when the file has none.
 */
using System;
using System.IO;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
	internal class PipelineFileAddExtensionTags : PipelineAddExtensionTags<FileInfo, DirectoryInfo>
	{
		public override IndexPipelineItem<FileInfo, DirectoryInfo> AddExtensions(IndexPipelineItem<FileInfo, DirectoryInfo> item)
		{
			var extension = item.FileInfo.Extension.ToLowerInvariant();
			item.Tags.Add(new Tuple<string, string>("File Extension", string.IsNullOrEmpty(extension) ? "No Extension" : extension));

			return item;
		}
	}
}

/*
 * Turns a processed pipeline item into index content: its hash, the file name as title, and
 * creation and modification times taken from one UTC reading. The stored location is the dynamic
 * path when one was set, and otherwise the full file path. When a dynamic path is used, the real
 * path is kept as hidden string metadata under "OriginalPath". Tags are copied across, and a
 * thumbnail is attached only when both previews are non-empty.
 */
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
	internal class PipelineFileToContentTransformer : PipelineContentTransformer<FileInfo, DirectoryInfo>
	{
		public PipelineFileToContentTransformer() { }

		public override IIndexContent Transform(IndexPipelineItem<FileInfo, DirectoryInfo> item)
		{
			var dateTimeNow = DateTime.UtcNow;
			var content = new IndexContent
			{
				SHA256Hash = item.Hash,
				Title = item.FileInfo.Name,
				DateCreated = dateTimeNow,
				DateModified = dateTimeNow
			};
			content.Locations.Add(new IndexLocation { Value = item.DynamicPath ?? item.FileInfo.FullName });

			//Add Tags
			foreach (var tag in item.Tags)
				content.TagsToAdd.Add(new IndexTag { Key = tag.Item1, Value = tag.Item2 });

			if (!string.IsNullOrEmpty(item.DynamicPath))
			{
				var dynamicMetadataItems = new HashSet<MetadataItem> { CreateMetadataItem("OriginalPath", item.FileInfo.FullName) };
				content.Metadata.Add(new OwnersMetadata { Owner = Guid.Empty.ToString(), Collection = dynamicMetadataItems });
			}

			//Add PreviewThumbnail
			if (!string.IsNullOrEmpty(item.SmallThumbnail) && !string.IsNullOrEmpty(item.LargeThumbnail))
			{
				var thumbnail = new IndexThumbnail
				{
					SmallPreview = item.SmallThumbnail,
					LargePreview = item.LargeThumbnail
				};
				content.Thumbnail = thumbnail;
			}

			return content;
		}

		private static MetadataItem CreateMetadataItem(string key, string value)
		{
			return new MetadataItem
			{
				Key = key,
				Value = value,
				Type = "string",
				IsVisible = false,
				DisplayKey = key
			};
		}
	}
}

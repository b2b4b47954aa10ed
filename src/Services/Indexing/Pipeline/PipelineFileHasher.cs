/*
 * Hashes each file's contents with SHA-256 and stores the Base64 text on the item. The status is
 * set to Success, to FileInUse on any IOException such as a locked file, or to FileError on any
 * other exception.
 */
using AVAIL.Infrastructure.Interfaces;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
	internal class PipelineFileHasher : PipelineHasher<FileInfo, DirectoryInfo>
	{
		public override IndexPipelineItem<FileInfo, DirectoryInfo> HashFile(IndexPipelineItem<FileInfo, DirectoryInfo> item)
		{
			IncrementCounter();
			try
			{
				using (var stream = item.FileInfo.OpenRead())
				using (var sha = SHA256.Create())
				{
					var hash = Convert.ToBase64String(sha.ComputeHash(stream));
					item.Hash = hash;
				}
				item.Status = CreateContentStatus.Success;
			}
			catch (IOException ioex)
			{
				LOG.Debug(ioex);
				item.Status = CreateContentStatus.FileInUse;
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

using System;
using System.Security.Cryptography;
using System.Text;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Blocks
{
    /// <summary>
    /// The hash of a link is the Base64 SHA-256 of its address as given, so the same link always
    /// gets the same hash whatever the page holds at the time.
    /// </summary>
    internal class PipelineUrlHasher : PipelineHasher<Uri, Uri>
    {
        public override IndexPipelineItem<Uri, Uri> HashFile(IndexPipelineItem<Uri, Uri> item)
        {
            if (item.HasError)
            {
                return item;
            }

            IncrementCounter();
            try
            {
                using (var sha = SHA256.Create())
                {
                    item.Hash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(item.FileInfo.OriginalString)));
                }
                item.Status = CreateContentStatus.Success;
            }
            catch (Exception ex)
            {
                LOG.Debug(ex);
                item.ErrorMessage = ex.Message;
                item.Status = CreateContentStatus.Error;
            }

            return item;
        }
    }
}

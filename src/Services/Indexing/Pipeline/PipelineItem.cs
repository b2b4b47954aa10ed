using System;
using System.Collections.Concurrent;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    /// <summary>
    /// One file or link travelling through an indexing pipeline, with what the stages found out
    /// about it.
    /// </summary>
    public class PipelineItem<TType, TDir>
    {
        public TType FileInfo { get; set; }

        public TDir RootDirectory { get; set; }

        public bool IsDirectory { get; set; }

        public bool IsExcluded { get; set; }

        public string Hash { get; set; }

        public ConcurrentBag<Tuple<string, string>> Tags { get; set; }

        public CreateContentStatus Status { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// True once a stage marked the item as failed; such items are routed to the error block.
        /// </summary>
        public bool HasError
        {
            get
            {
                return Status == CreateContentStatus.Error
                    || Status == CreateContentStatus.FileError
                    || Status == CreateContentStatus.FileInUse;
            }
        }
    }
}

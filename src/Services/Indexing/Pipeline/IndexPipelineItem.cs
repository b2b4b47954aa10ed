/*
 * Indexing pipeline item that adds thumbnail URLs, a parsed HTML document and a dynamic path to
 * the base item. It starts with an empty thread-safe bag of key/value tags.
 */
using System.Collections.Concurrent;
using System.IO;
using Hydrogen.Net.Core.Models;
using AVAIL.Infrastructure.Interfaces;
using HtmlAgilityPack;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    public class IndexPipelineItem<TType, TDir> : PipelineItem<TType, TDir>
    {
        public IndexPipelineItem()
        {
            Tags = new ConcurrentBag<System.Tuple<string, string>>();
        }

        /// <summary>
        /// Copies references, so Tags and Document are the same objects as in other, and tags added
        /// through either item show up in both. DynamicPath is not copied and starts null.
        /// </summary>
        public IndexPipelineItem(IndexPipelineItem<TType, TDir> other)
        {
            FileInfo = other.FileInfo;
            RootDirectory = other.RootDirectory;
            IsDirectory = other.IsDirectory;
            IsExcluded = other.IsExcluded;
            Hash = other.Hash;
            Tags = other.Tags;
            SmallThumbnail = other.SmallThumbnail;
            LargeThumbnail = other.LargeThumbnail;
            Document = other.Document;
            Status = other.Status;
        }

        public string SmallThumbnail { get; set; }

        public string LargeThumbnail { get; set; }

        public HtmlDocument Document { get; set; }
        
        public string DynamicPath { get; set; }
    }
}

/*
 * Runs add-in tag generators over a file and attaches their output as tags. AddTags holds the
 * logic against a PipelineItem, and IndexPipelineAddinTagGenerator adapts it to index items for a
 * transform block, which is built only through BuildBlock because its constructor is private.
 */
using AVAIL.Infrastructure.Interfaces;
using Common.Logging;
using Hydrogen.Net.Core.Models;
using System;
using System.IO;
using System.Threading.Tasks.Dataflow;
using Avail.Plugin;
using Hydrogen.Net.Services.Indexing.Pipeline.Blocks;
using Hydrogen.Net.Services.Indexing.Pipeline;
using Hydrogen.Net.Core;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    public class PipelineAddinTagGenerator
    {
        private static readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");
        protected IAddinService AddinService { get; set; }
        public PipelineItem<FileInfo, DirectoryInfo> AddTags(PipelineItem<FileInfo, DirectoryInfo> item)
        {
            try
            {
                // The add-in service picks the generators from the file's full path; each
                // generated key/value pair becomes one tag.
                foreach (ITagGenerator tagGenerator in AddinService.GetTagGenerators(item.FileInfo.FullName))
                {
                    foreach (var tag in tagGenerator.GenerateTags(item.FileInfo.FullName))
                    {
                        item.Tags.Add(new Tuple<string, string>(tag.Key, tag.Value));
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the item is marked Error and returned rather than thrown, keeping any
                // tags already added.
                LOG.Debug(e);
                item.Status = CreateContentStatus.Error;
            }

            return item;
        }
    }

    class IndexPipelineAddinTagGenerator : PipelineAddinTagGenerator
    {
        private IndexPipelineAddinTagGenerator(IAddinService addinService) 
        {
            AddinService = addinService;
        }

        static public TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>> BuildBlock(IAddinService addinService)
        {
            return new TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>,
                    IndexPipelineItem<FileInfo, DirectoryInfo>>(new IndexPipelineAddinTagGenerator(addinService).ExternalAddinTagGenerator,
                        new ExecutionDataflowBlockOptions
                        {
                            NameFormat = "External Addin Tag Generator",
                            BoundedCapacity = 10,
                            MaxDegreeOfParallelism = 20,
                            MaxMessagesPerTask = 20,
                        });
        }

        public IndexPipelineItem<FileInfo, DirectoryInfo> ExternalAddinTagGenerator(IndexPipelineItem<FileInfo, DirectoryInfo> item)
        {
            // The output is a new item copied from the input, not the input itself.
            IndexPipelineItem<FileInfo, DirectoryInfo> newItem = new IndexPipelineItem<FileInfo, DirectoryInfo>(item);

            // AddTags returns the object it was given, so result is the input item, and after the
            // next lines both items share the same Tags collection.
            PipelineItem<FileInfo, DirectoryInfo> result = this.AddTags(item);
            newItem.Status = result.Status;
            newItem.Tags = result.Tags;

            return newItem;
        }


    }
}

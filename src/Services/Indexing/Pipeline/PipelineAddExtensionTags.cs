/*
 * Base for a pipeline stage that adds extension tags to index items: BuildBlock wraps the
 * subclass's AddExtensions in a dataflow transform block, so each item posted to the block comes
 * out as whatever AddExtensions returns.
 */
using AVAIL.Infrastructure.Interfaces;
using Common.Logging;
using Hydrogen.Net.Core.Models;
using System.Threading.Tasks.Dataflow;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    public abstract class PipelineAddExtensionTags<TType, TDir> : IPipelineAddExtensionTags<TType, TDir>
    {
        public TransformBlock<IndexPipelineItem<TType, TDir>, IndexPipelineItem<TType, TDir>> BuildBlock()
        {
            // A task handles up to 20 messages before giving up its thread.
            return new TransformBlock<IndexPipelineItem<TType, TDir>,
                    IndexPipelineItem<TType, TDir>>(
                        AddExtensions,
                        new ExecutionDataflowBlockOptions
                        {
                            NameFormat = "Transform Extension",
                            BoundedCapacity = 10,
                            MaxDegreeOfParallelism = 20,
                            MaxMessagesPerTask = 20,
                        });
        }

        public abstract IndexPipelineItem<TType, TDir> AddExtensions(IndexPipelineItem<TType, TDir> item);
    }
}

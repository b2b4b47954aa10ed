/*
 * Base for the stage that turns each index item into index content: BuildBlock wraps the
 * subclass's Transform in a transform block that runs up to 20 items at once.
 */
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Models;
using System.Threading.Tasks.Dataflow;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    public abstract class PipelineContentTransformer<TFile, TDir> : IPipelineContentTransformer<TFile, TDir>
    {
        public TransformBlock<IndexPipelineItem<TFile, TDir>, IIndexContent> BuildBlock()
        {
            // No BoundedCapacity is set, so the block's input queue is unbounded.
            return new TransformBlock<IndexPipelineItem<TFile, TDir>,
                    IIndexContent>(Transform,
                    new ExecutionDataflowBlockOptions
                    {
                        NameFormat = nameof(PipelineContentTransformer<TFile, TDir>),
                        MaxDegreeOfParallelism = 20,
                    });
        }

        public abstract IIndexContent Transform(IndexPipelineItem<TFile, TDir> item);
    }
}

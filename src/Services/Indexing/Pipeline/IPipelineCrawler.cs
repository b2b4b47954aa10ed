/*
 * Declares a crawler stage for the indexing pipeline: inputs go in through TargetBlock and
 * pipeline items come out of SourceBlock. Alongside the two blocks it exposes a map from strings
 * to counts, a bag of excluded extensions, a file count, a content threshold and a task named for
 * accumulation.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    public interface IPipelineCrawler<TInput, TTransformFile, TTransformDir>
    {
        BufferBlock<TInput> TargetBlock { get; }

        BufferBlock<IndexPipelineItem<TTransformFile, TTransformDir>> SourceBlock { get; }

        IDictionary<string, int> Extensions { get; }

        ConcurrentBag<string> ExtensionExclusions { get; }

        int FileCount { get; }

        int ContentThreshold { get; }

        Task AccumulatorCompletion { get; }

        IndexPipelineItem<TTransformFile, TTransformDir> CreatePipelineItem(TTransformFile fileInfo);

        void AccumulateResults(IndexPipelineItem<TTransformFile, TTransformDir> item);

        void PropagateExtension(TTransformFile fi);
    }
}

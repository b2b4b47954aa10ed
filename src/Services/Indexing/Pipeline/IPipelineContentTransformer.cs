using System.Threading.Tasks.Dataflow;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    public interface IPipelineContentTransformer<TFile, TDir>
    {
        TransformBlock<IndexPipelineItem<TFile, TDir>, IIndexContent> BuildBlock();

        IIndexContent Transform(IndexPipelineItem<TFile, TDir> item);
    }
}

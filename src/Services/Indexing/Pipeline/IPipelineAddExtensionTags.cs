using System.Threading.Tasks.Dataflow;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    public interface IPipelineAddExtensionTags<TType, TDir>
    {
        TransformBlock<IndexPipelineItem<TType, TDir>, IndexPipelineItem<TType, TDir>> BuildBlock();

        IndexPipelineItem<TType, TDir> AddExtensions(IndexPipelineItem<TType, TDir> item);
    }
}

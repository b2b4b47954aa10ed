/*
 * Creates the entry buffer of the indexing dataflow pipeline, bounded to 100 items. Once 100 are
 * queued, Post is declined and SendAsync waits until downstream blocks take items.
 */
using System.Threading.Tasks.Dataflow;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    internal class PipelineInput<TType, TDir>
    {
        public PipelineInput()
        {
        }

        public static BufferBlock<IndexPipelineItem<TType, TDir>> BuildBlock()
        {
            return new BufferBlock<IndexPipelineItem<TType, TDir>>(new DataflowBlockOptions
            {
                BoundedCapacity = 100,
                NameFormat = "InputBuffer"
            });
        }
    }
}

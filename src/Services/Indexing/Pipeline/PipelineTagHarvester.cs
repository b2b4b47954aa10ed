using System.Threading.Tasks.Dataflow;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    /// <summary>
    /// Base stage for tag harvesting: subclasses link their own blocks between TargetBlock and
    /// SourceBlock, and BuildBlock wraps that inner chain as one transform stage.
    /// </summary>
    public abstract class PipelineTagHarvester<TFile, TDir>
    {
        protected PipelineTagHarvester()
        {
            TargetBlock = new BufferBlock<IndexPipelineItem<TFile, TDir>>();
            SourceBlock = new BufferBlock<IndexPipelineItem<TFile, TDir>>();
        }

        public BufferBlock<IndexPipelineItem<TFile, TDir>> TargetBlock { get; private set; }

        public BufferBlock<IndexPipelineItem<TFile, TDir>> SourceBlock { get; private set; }

        /// <summary>
        /// One item at a time goes through the inner chain, which hands back each item it is
        /// given, so the item received is the one just sent. The inner chain completes with the
        /// returned block.
        /// </summary>
        public TransformBlock<IndexPipelineItem<TFile, TDir>, IndexPipelineItem<TFile, TDir>> BuildBlock()
        {
            var block = new TransformBlock<IndexPipelineItem<TFile, TDir>, IndexPipelineItem<TFile, TDir>>(
                async item =>
                {
                    await TargetBlock.SendAsync(item);
                    return await SourceBlock.ReceiveAsync();
                },
                new ExecutionDataflowBlockOptions
                {
                    NameFormat = "Transform Harvest Tags",
                    BoundedCapacity = 10,
                    MaxDegreeOfParallelism = 1,
                });

            block.Completion.ContinueWith(t => TargetBlock.Complete());
            return block;
        }
    }
}

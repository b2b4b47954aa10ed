using System.Threading;
using System.Threading.Tasks.Dataflow;
using Common.Logging;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    /// <summary>
    /// Base stage for hashing; subclasses supply HashFile, and the block settings are fixed here.
    /// </summary>
    public abstract class PipelineHasher<TFile, TDir>
    {
        protected static readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");

        private int mHashCount;

        /// <summary>
        /// The number of items this hasher has been asked to hash.
        /// </summary>
        public int HashCount
        {
            get { return mHashCount; }
        }

        public TransformBlock<IndexPipelineItem<TFile, TDir>, IndexPipelineItem<TFile, TDir>> BuildBlock()
        {
            return new TransformBlock<IndexPipelineItem<TFile, TDir>,
                    IndexPipelineItem<TFile, TDir>>(
                        HashFile,
                        new ExecutionDataflowBlockOptions
                        {
                            NameFormat = "Transform Hash",
                            BoundedCapacity = 10,
                            MaxDegreeOfParallelism = 20,
                            MaxMessagesPerTask = 20,
                        });
        }

        public abstract IndexPipelineItem<TFile, TDir> HashFile(IndexPipelineItem<TFile, TDir> item);

        protected void IncrementCounter()
        {
            Interlocked.Increment(ref mHashCount);
        }
    }
}

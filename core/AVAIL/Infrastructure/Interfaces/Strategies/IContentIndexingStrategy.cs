using System;
using System.Threading.Tasks.Dataflow;
using AVAIL.Infrastructure.Interfaces;

namespace AVAIL.Infrastructure.Interfaces.Strategies
{
    /// <summary>
    /// Builds the dataflow pipeline that turns an index job's sources into content.
    /// </summary>
    public interface IContentIndexingStrategy
    {
        void BuildPipeline(IIndexJob indexJob, BufferBlock<string> mBufferBlock, Action<IIndexContent> SaveContent, out ActionBlock<IIndexContent> mFinalAction);
    }
}

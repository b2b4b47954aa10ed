/*
 * Abstract base for indexing strategies: it keeps the index content service and leaves each
 * subclass to build its own dataflow pipeline for an index job.
 */
using System;
using System.Threading.Tasks.Dataflow;

using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Interfaces.Strategies;

using Hydrogen.Net.Services.Indexing;

namespace Hydrogen.Net.Strategies.Indexing
{
    public abstract class ContentIndexingStrategy : StrategyBase, IContentIndexingStrategy
    {
        public ContentIndexingStrategy(IndexContentService service): base(service) 
        {
            // The same service is also passed to the base class, so the base's Service and this
            // property start out referring to the same object.
            this.IndexContentService = service;
        }

        public IndexContentService IndexContentService
        {
            get;
            set;
        }

        public abstract void BuildPipeline(IIndexJob indexJob, BufferBlock<string> mBufferBlock, Action<IIndexContent> SaveContent, out ActionBlock<IIndexContent> mFinalAction);
    }
}

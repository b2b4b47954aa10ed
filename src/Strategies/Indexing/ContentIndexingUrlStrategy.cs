using System;
using System.Threading.Tasks.Dataflow;

using AVAIL.Infrastructure.Interfaces;

using Hydrogen.Net.Services.Indexing;
using Hydrogen.Net.Services.Indexing.Pipeline;
using Hydrogen.Net.Services.Indexing.Pipeline.Blocks;

namespace Hydrogen.Net.Strategies.Indexing
{
    /// <summary>
    /// Indexing of web addresses: crawl the URLs, read each page, hash the address, find the
    /// preview image, add the global tags and turn each item into content for SaveContent.
    /// </summary>
    public class ContentIndexingUrlStrategy : ContentIndexingStrategy
    {
        public ContentIndexingUrlStrategy(IndexContentService service)
            : base(service)
        {
        }

        /// <summary>
        /// Every stage passes failed items on untouched, and only the last one before the
        /// transformer sends them to the error block, so each block has one completing source.
        /// </summary>
        public override void BuildPipeline(IIndexJob indexJob, BufferBlock<string> mBufferBlock, Action<IIndexContent> SaveContent, out ActionBlock<IIndexContent> mFinalAction)
        {
            PipelineUrlCrawler urlCrawler = new PipelineUrlCrawler(indexJob.ExtensionExclusions, indexJob.ContentThreshold);
            TransformBlock<IndexPipelineItem<Uri, Uri>, IndexPipelineItem<Uri, Uri>> documentLoader = PipelineUrlDocumentLoader.BuildBlock();

            PipelineUrlHasher pipelineUrlHasher = new PipelineUrlHasher();
            TransformBlock<IndexPipelineItem<Uri, Uri>, IndexPipelineItem<Uri, Uri>> urlHasher = pipelineUrlHasher.BuildBlock();

            TransformBlock<IndexPipelineItem<Uri, Uri>, IndexPipelineItem<Uri, Uri>> thumbnailHarvester = PipelineUrlThumbnailHarvester.BuildBlock();
            TransformBlock<IndexPipelineItem<Uri, Uri>, IndexPipelineItem<Uri, Uri>> addGlobalTags = PipelineAddGlobalTags<Uri, Uri>.BuildBlock(indexJob.GlobalTags);

            PipelineUrlToContentTransformer pipelineUrlToContentTransformer = new PipelineUrlToContentTransformer();
            TransformBlock<IndexPipelineItem<Uri, Uri>, IIndexContent> urlToContentTransformer = pipelineUrlToContentTransformer.BuildBlock();

            ActionBlock<IndexPipelineItem<Uri, Uri>> errorBlock = PipelineError<Uri, Uri>.BuildBlock();

            mFinalAction = new ActionBlock<IIndexContent>(SaveContent);

            DataflowLinkOptions linkOptions = new DataflowLinkOptions { PropagateCompletion = true };

            mBufferBlock.LinkTo(urlCrawler, linkOptions);
            urlCrawler.LinkTo(documentLoader, linkOptions);
            documentLoader.LinkTo(urlHasher, linkOptions);
            urlHasher.LinkTo(thumbnailHarvester, linkOptions);
            thumbnailHarvester.LinkTo(addGlobalTags, linkOptions);

            DataflowBlock.LinkTo(addGlobalTags, urlToContentTransformer, linkOptions, i => !i.HasError);
            DataflowBlock.LinkTo(addGlobalTags, errorBlock, linkOptions, i => i.HasError);
            urlToContentTransformer.LinkTo(mFinalAction, linkOptions);
        }
    }
}

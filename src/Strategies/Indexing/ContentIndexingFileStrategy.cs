/*
 * Builds a TPL Dataflow chain that turns queued path strings into index content. A directory
 * crawler feeds a job filter, then extension tags, hashing, optional folder-tag harvesting, add-in
 * tags, dynamic-path changes, global tags, thumbnails and conversion to content. The last block
 * calls the caller's save action. Items flagged HasError are diverted to one shared error block at
 * several stages. Completion flows along the main links, so completing the buffer block eventually
 * completes mFinalAction.
 */
using System;
using System.IO;
using System.Threading.Tasks.Dataflow;

using AVAIL.Infrastructure.Interfaces;

using Hydrogen.Net.Services.Indexing;
using Hydrogen.Net.Services.Indexing.Pipeline;

namespace Hydrogen.Net.Strategies.Indexing
{
    public class ContentIndexingFileStrategy : ContentIndexingStrategy
    {
        public ContentIndexingFileStrategy(IndexContentService service)
            : base(service)
        {
        }

        /// <summary>
        /// Only wires the blocks together and hands back the final block through mFinalAction;
        /// nothing flows until strings are posted to mBufferBlock, and the caller can wait on
        /// mFinalAction.Completion to know the chain has drained.
        /// </summary>
        public override void BuildPipeline(IIndexJob indexJob, BufferBlock<string> mBufferBlock, Action<IIndexContent> SaveContent, out ActionBlock<IIndexContent> mFinalAction)
        {
            PipelineDirectoryCrawler directoryCrawler = new PipelineDirectoryCrawler(indexJob.ExtensionExclusions, indexJob.ContentThreshold);
            IndexPipelineFilter filter = new IndexPipelineFilter(indexJob);

            PipelineFileAddExtensionTags pipelineFileAddExtensionTags = new PipelineFileAddExtensionTags();
            TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>> fileAddExtensionTags = pipelineFileAddExtensionTags.BuildBlock();

            PipelineFileHasher pipelineFileHasher = new PipelineFileHasher();
            TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>> fileHasher = pipelineFileHasher.BuildBlock();

            PipelineFileTagHarvester pipelineFileTagHarvester = new PipelineFileTagHarvester();
            TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>> harvestFileTags = pipelineFileTagHarvester.BuildBlock();
            TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>> indexAddinTags = IndexPipelineAddinTagGenerator.BuildBlock(IndexContentService.AddinService);

            TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>> dynamicTagApplicator = PipelineDynamicPathModifier<FileInfo, DirectoryInfo>.BuildBlock(indexJob.DynamicPaths);

            TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>> addGlobalTags = PipelineAddGlobalTags<FileInfo, DirectoryInfo>.BuildBlock(indexJob.GlobalTags);


            TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>> thumbnailHarvester = PipelineThumbnailHarvester.BuildBlock(IndexContentService.AddinService, indexJob.TempPath);
            PipelineFileToContentTransformer pipelineFileToContentTransformer = new PipelineFileToContentTransformer();
            TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IIndexContent> fileToContentTransformer = pipelineFileToContentTransformer.BuildBlock();

            ActionBlock<IndexPipelineItem<FileInfo, DirectoryInfo>> errorBlock = PipelineError<FileInfo, DirectoryInfo>.BuildBlock();

            // With default options the ActionBlock runs SaveContent on one item at a time, so the
            // save action sees no concurrent calls from this block.
            mFinalAction = new ActionBlock<IIndexContent>(SaveContent);

            DataflowLinkOptions linkOptions = new DataflowLinkOptions { PropagateCompletion = true };

            // Every main-path link uses PropagateCompletion, so completing mBufferBlock cascades
            // stage by stage until mFinalAction completes.
            mBufferBlock.LinkTo(directoryCrawler, linkOptions);

            directoryCrawler.LinkTo(filter, linkOptions);
            filter.LinkTo(fileAddExtensionTags, linkOptions);
            fileAddExtensionTags.LinkTo(fileHasher, linkOptions);

            // Folder-tag harvesting is only inserted between hashing and add-in tagging when the
            // job allows importing folder tags; either branch ends at indexAddinTags, so the rest
            // of the chain is the same.
            if (indexJob.CanImportFolderTags)
            {
                // The two predicates are complementary, so each hashed item goes either onward or
                // to the error block and none is left stuck in the hasher's output.
                DataflowBlock.LinkTo(fileHasher, harvestFileTags, linkOptions, i => !i.HasError);
                DataflowBlock.LinkTo(fileHasher, errorBlock, i => i.HasError);
                harvestFileTags.LinkTo(indexAddinTags, linkOptions);
            }
            else
            {
                DataflowBlock.LinkTo(fileHasher, indexAddinTags, linkOptions, i => !i.HasError);
                DataflowBlock.LinkTo(fileHasher, errorBlock, i => i.HasError);
            }
            indexAddinTags.LinkTo(dynamicTagApplicator, linkOptions);
            // Dataflow offers an item to links in the order they were made, so this error link,
            // placed before the unfiltered onward link, takes the failed items first.
            DataflowBlock.LinkTo(dynamicTagApplicator, errorBlock, i => i.HasError);
            dynamicTagApplicator.LinkTo(addGlobalTags, linkOptions);

            // The error links carry no completion: with several sources, the first to complete
            // would close the error block and later failed items would stall the stage holding them.
            DataflowBlock.LinkTo(addGlobalTags, errorBlock, i => i.HasError);
            addGlobalTags.LinkTo(thumbnailHarvester, linkOptions);
            // The predicate keeps failed items out of the content transformer; they are taken by
            // the error link below instead.
            DataflowBlock.LinkTo(thumbnailHarvester, fileToContentTransformer, linkOptions, i => !i.HasError);

            DataflowBlock.LinkTo(thumbnailHarvester, errorBlock, i => i.HasError);
            fileToContentTransformer.LinkTo(mFinalAction, linkOptions);
        }
    }
}

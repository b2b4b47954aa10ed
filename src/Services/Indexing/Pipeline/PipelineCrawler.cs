/*
 * Base for a crawler that acts as a single dataflow block: TInput values go into TargetBlock and
 * index items come out of SourceBlock, with the IPropagatorBlock members forwarding to those two.
 * It also creates, but does not link in its constructor, a broadcast block, a block that counts
 * files and an accumulator that hands each item's file to the subclass's PropagateExtension for
 * the extension statistics. Completing or faulting the crawler acts on TargetBlock, while its
 * Completion is SourceBlock's; AccumulatorCompletion exposes the accumulator separately.
 */
using AVAIL.Infrastructure.Interfaces;
using Common.Logging;
using Hydrogen.Net.Core.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    public abstract class PipelineCrawler<TInput, TTransformFile, TTransformDir> : IPipelineCrawler<TInput, TTransformFile, TTransformDir>, IPropagatorBlock<TInput, IndexPipelineItem<TTransformFile, TTransformDir>>
    {
        /// <summary>
        /// This is a plain Dictionary, so any subclass updating it from PropagateExtension has to
        /// keep the updates single-threaded; the ActionBlock's default parallelism of 1 does that.
        /// </summary>
        Dictionary<string, int> mExtensions = new Dictionary<string, int>();
        /// <summary>
        /// Filled from the configuration constructor; the concurrent bag allows reads and adds from
        /// parallel blocks.
        /// </summary>
        ConcurrentBag<string> mExtensionExclusions = new ConcurrentBag<string>();
        /// <summary>
        /// Changed only through Interlocked in CountFiles, so FileCount can be read while counting
        /// goes on.
        /// </summary>
        int mFilesSeen;
        int mContentThreshold;

        BufferBlock<TInput> mTargetBlock;
        BroadcastBlock<IndexPipelineItem<TTransformFile, TTransformDir>> mBroadcastBlock;
        TransformBlock<IndexPipelineItem<TTransformFile, TTransformDir>, IndexPipelineItem<TTransformFile, TTransformDir>> mFileCounterBlock;
        ActionBlock<IndexPipelineItem<TTransformFile, TTransformDir>> mAccumulatorBlock;
        BufferBlock<IndexPipelineItem<TTransformFile, TTransformDir>> mSourceBlock;

        public BufferBlock<TInput> TargetBlock
        {
            get { return mTargetBlock; }
        }
        public BroadcastBlock<IndexPipelineItem<TTransformFile, TTransformDir>> BroadcastBlock
        {
            get { return mBroadcastBlock; }
        }
        public ActionBlock<IndexPipelineItem<TTransformFile, TTransformDir>> AccumulatorBlock
        {
            get { return mAccumulatorBlock; }
        }
        public TransformBlock<IndexPipelineItem<TTransformFile, TTransformDir>, IndexPipelineItem<TTransformFile, TTransformDir>> FileCounterBlock
        {
            get { return mFileCounterBlock; }
        }
        public BufferBlock<IndexPipelineItem<TTransformFile, TTransformDir>> SourceBlock
        {
            get { return mSourceBlock; }
        }

        public IDictionary<string, int> Extensions
        {
            get { return mExtensions; }
        }
        public ConcurrentBag<string> ExtensionExclusions
        {
            get { return mExtensionExclusions; }
        }

        public int FileCount
        {
            get { return mFilesSeen; }
        }

        public int ContentThreshold
        {
            get { return mContentThreshold; }
        }

        public PipelineCrawler()
        {
            //Define the Content Pipeline.
            mTargetBlock = new BufferBlock<TInput>();
            // A null cloning function means each linked target is offered the same item instance
            // rather than a copy; a broadcast block also keeps only its latest item, so a target
            // that is not ready may miss earlier ones.
            mBroadcastBlock = new BroadcastBlock<IndexPipelineItem<TTransformFile, TTransformDir>>(null);
            // Default options give these blocks a parallelism of 1.
            mFileCounterBlock = new TransformBlock<IndexPipelineItem<TTransformFile, TTransformDir>, IndexPipelineItem<TTransformFile, TTransformDir>>(CountFiles);
            mAccumulatorBlock = new ActionBlock<IndexPipelineItem<TTransformFile, TTransformDir>>(AccumulateResults);
            mSourceBlock = new BufferBlock<IndexPipelineItem<TTransformFile, TTransformDir>>();
        }

        /// <summary>
        /// Duplicate exclusions are kept, since a ConcurrentBag does not remove them.
        /// </summary>
        public PipelineCrawler(IEnumerable<string> extensionExclusions, int contentThreshold) : this()
        {
            //Add configuration vars.
            mContentThreshold = contentThreshold;
            foreach (string exclusion in extensionExclusions)
                mExtensionExclusions.Add(exclusion);
        }

        public PipelineCrawler(ITargetBlock<IndexPipelineItem<TTransformFile, TTransformDir>> destBlock) : this()
        { }

        /// <summary>
        /// For FileCount 3 and one extension ".txt" seen twice, the output is a FileCount:3 line,
        /// an Extensions: line and an indented ".txt : 2" line.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder output = new System.Text.StringBuilder();
            output.AppendLine(string.Format("FileCount:{0}", FileCount));
            output.AppendLine(String.Format("Extensions:"));
            foreach (var kv in Extensions)
                output.AppendLine(String.Format("           \t{0} : {1}", kv.Key, kv.Value));
            return output.ToString();
        }

        public void Complete()
        {
            // Only TargetBlock is completed directly, while Completion reports SourceBlock, so
            // Completion finishes only when completion reaches SourceBlock from the blocks linked
            // to it.
            TargetBlock.Complete();
        }
        public Task Completion
        {
            get { return SourceBlock.Completion; }
        }
        public Task AccumulatorCompletion
        {
            get { return AccumulatorBlock.Completion; }
        }
        public void Fault(Exception exception)
        {
            ((IDataflowBlock)TargetBlock).Fault(exception);
        }

        public IDisposable LinkTo(ITargetBlock<IndexPipelineItem<TTransformFile, TTransformDir>> target, DataflowLinkOptions linkOptions)
        {
            // Consumers link to SourceBlock itself, so messages never pass through this object
            // after linking.
            return SourceBlock.LinkTo(target, linkOptions);
        }

        public IndexPipelineItem<TTransformFile, TTransformDir> ConsumeMessage(DataflowMessageHeader messageHeader, ITargetBlock<IndexPipelineItem<TTransformFile, TTransformDir>> target, out bool messageConsumed)
        {
            // BufferBlock implements these source members explicitly, hence the interface casts;
            // these three keep the reserve/consume protocol on SourceBlock.
            return ((ISourceBlock<IndexPipelineItem<TTransformFile, TTransformDir>>)SourceBlock).ConsumeMessage(messageHeader, target, out messageConsumed);
        }

        public bool ReserveMessage(DataflowMessageHeader messageHeader, ITargetBlock<IndexPipelineItem<TTransformFile, TTransformDir>> target)
        {
            return ((ISourceBlock<IndexPipelineItem<TTransformFile, TTransformDir>>)SourceBlock).ReserveMessage(messageHeader, target);
        }

        public void ReleaseReservation(DataflowMessageHeader messageHeader, ITargetBlock<IndexPipelineItem<TTransformFile, TTransformDir>> target)
        {
            ((ISourceBlock<IndexPipelineItem<TTransformFile, TTransformDir>>)SourceBlock).ReleaseReservation(messageHeader, target);
        }

        public DataflowMessageStatus OfferMessage(DataflowMessageHeader messageHeader, TInput messageValue, ISourceBlock<TInput> source, bool consumeToAccept)
        {
            // Offers from linked sources go straight to TargetBlock, so posting or linking into
            // the crawler fills that buffer.
            return ((ITargetBlock<TInput>)TargetBlock).OfferMessage(messageHeader, messageValue, source, consumeToAccept);
        }

        //Begin Content BlockPipeline methods.

        IndexPipelineItem<TTransformFile, TTransformDir> CountFiles(IndexPipelineItem<TTransformFile, TTransformDir> input)
        {
            // Interlocked keeps the count exact even if this block's parallelism is raised.
            System.Threading.Interlocked.Increment(ref mFilesSeen);
            return input;
        }

        public IndexPipelineItem<TTransformFile, TTransformDir> CreatePipelineItem(TTransformFile fileInfo)
        {
            // Only FileInfo is set here.
            var item = new IndexPipelineItem<TTransformFile, TTransformDir>();
            item.FileInfo = fileInfo;
            return item;
        }

        public void AccumulateResults(IndexPipelineItem<TTransformFile, TTransformDir> item)
        {
            // Each accumulated item reports only its file to the subclass.
            PropagateExtension(item.FileInfo);
        }
        public abstract void PropagateExtension(TTransformFile fi);
    }
}

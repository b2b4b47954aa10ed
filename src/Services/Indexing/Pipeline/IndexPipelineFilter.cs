/*
 * Wraps one TransformManyBlock and forwards every IPropagatorBlock member to it, so callers can
 * link the filter like any other dataflow block. The filter groups are read from the job once, in
 * the constructor, and split into the two sets. Each message then runs through Filter, which
 * yields either the item itself or nothing. A throwing match is turned into a skipped item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using Common.Logging;
using Hydrogen.Net.Services.Indexing.Pipeline.Filtering;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    /// <summary>
    /// Dataflow stage applying the job's filter groups: an item passes when every inclusion group
    /// matches it and no exclusion group does; the others are consumed and dropped, so they cannot
    /// hold up completion.
    /// </summary>
    public class IndexPipelineFilter : IPropagatorBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>>
    {
        private static readonly ILog LOG = LogManager.GetLogger("ContentIndexing");

        /// <summary>
        /// Filled only in the constructor; afterwards the sets are only read, by up to 20 parallel
        /// Filter calls.
        /// </summary>
        private readonly FilterGroupSet mInclusions = new FilterGroupSet();
        private readonly FilterGroupSet mExclusions = new FilterGroupSet();
        private readonly TransformManyBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>> mBlock;

        public IndexPipelineFilter(IIndexJob indexJob)
        {
            // With no FilterGroups, both sets stay empty.
            if (indexJob.FilterGroups != null)
            {
                foreach (var contentFilterGroup in indexJob.FilterGroups)
                {
                    var filterGroup = new FilterGroup(contentFilterGroup) { Type = contentFilterGroup.Type };
                    // Only EXCLUSION goes to the exclusion set; every other type counts as an
                    // inclusion group.
                    if (filterGroup.Type == FilterType.EXCLUSION)
                    {
                        mExclusions.AddFilterGroup(filterGroup);
                    }
                    else
                    {
                        mInclusions.AddFilterGroup(filterGroup);
                    }
                }
            }

            // A many-output block lets a rejected item produce an empty sequence, so it is
            // consumed and never offered downstream. BoundedCapacity 10 makes upstream senders
            // wait when the filter is full.
            mBlock = new TransformManyBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>>(
                item => Filter(item),
                new ExecutionDataflowBlockOptions
                {
                    NameFormat = "Filter",
                    BoundedCapacity = 10,
                    MaxDegreeOfParallelism = 20,
                    MaxMessagesPerTask = 20,
                });
        }

        public bool IsIncluded(PipelineItem<FileInfo, DirectoryInfo> item)
        {
            // The && short-circuits, so the exclusion groups are not evaluated for an item that
            // fails the inclusions.
            return mInclusions.ItemMatched(item, true) && !mExclusions.ItemMatched(item, false);
        }

        private IEnumerable<IndexPipelineItem<FileInfo, DirectoryInfo>> Filter(IndexPipelineItem<FileInfo, DirectoryInfo> item)
        {
            try
            {
                if (IsIncluded(item))
                {
                    return new[] { item };
                }
            }
            catch (Exception ex)
            {
                // An unhandled exception in the delegate would fault the TransformManyBlock and
                // stop the pipeline. Catching it here drops only this item, with a warning.
                LOG.WarnFormat("Error filtering content, item skipped. Error Message:{0}, FileName:{1}", ex.Message, item.FileInfo);
            }

            return Enumerable.Empty<IndexPipelineItem<FileInfo, DirectoryInfo>>();
        }

        public Task Completion
        {
            get { return mBlock.Completion; }
        }

        public void Complete()
        {
            // Already queued items are still filtered and emitted before Completion finishes;
            // links made with PropagateCompletion then complete the next block.
            mBlock.Complete();
        }

        /// <summary>
        /// The cast is needed because TransformManyBlock implements Fault, OfferMessage,
        /// ConsumeMessage, ReserveMessage and ReleaseReservation only explicitly.
        /// </summary>
        public void Fault(Exception exception)
        {
            ((IDataflowBlock)mBlock).Fault(exception);
        }

        public IDisposable LinkTo(ITargetBlock<IndexPipelineItem<FileInfo, DirectoryInfo>> target, DataflowLinkOptions linkOptions)
        {
            // The link is made on the inner block, so linked targets see mBlock, not this wrapper,
            // as the source of each message.
            return mBlock.LinkTo(target, linkOptions);
        }

        public DataflowMessageStatus OfferMessage(DataflowMessageHeader messageHeader, IndexPipelineItem<FileInfo, DirectoryInfo> messageValue, ISourceBlock<IndexPipelineItem<FileInfo, DirectoryInfo>> source, bool consumeToAccept)
        {
            return ((ITargetBlock<IndexPipelineItem<FileInfo, DirectoryInfo>>)mBlock).OfferMessage(messageHeader, messageValue, source, consumeToAccept);
        }

        public IndexPipelineItem<FileInfo, DirectoryInfo> ConsumeMessage(DataflowMessageHeader messageHeader, ITargetBlock<IndexPipelineItem<FileInfo, DirectoryInfo>> target, out bool messageConsumed)
        {
            return ((ISourceBlock<IndexPipelineItem<FileInfo, DirectoryInfo>>)mBlock).ConsumeMessage(messageHeader, target, out messageConsumed);
        }

        public bool ReserveMessage(DataflowMessageHeader messageHeader, ITargetBlock<IndexPipelineItem<FileInfo, DirectoryInfo>> target)
        {
            return ((ISourceBlock<IndexPipelineItem<FileInfo, DirectoryInfo>>)mBlock).ReserveMessage(messageHeader, target);
        }

        public void ReleaseReservation(DataflowMessageHeader messageHeader, ITargetBlock<IndexPipelineItem<FileInfo, DirectoryInfo>> target)
        {
            ((ISourceBlock<IndexPipelineItem<FileInfo, DirectoryInfo>>)mBlock).ReleaseReservation(messageHeader, target);
        }
    }
}

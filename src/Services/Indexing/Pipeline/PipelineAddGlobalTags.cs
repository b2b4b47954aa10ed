/*
 * Appends a fixed set of tags to every index item passing through the stage. BuildBlock captures
 * the given dictionary in a private instance and wraps its AddGlobalTags in a transform block, and
 * the parallel calls only read that dictionary.
 */
using AVAIL.Infrastructure.Interfaces;
using Common.Logging;
using Hydrogen.Net.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks.Dataflow;
using Avail.Plugin;
using Hydrogen.Net.Core;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    class PipelineAddGlobalTags<TFile, TDir>
    {
        private static readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");

        Dictionary<string, List<string>> mGlobalTags;
        private PipelineAddGlobalTags(Dictionary<string, List<string>> globalTags)
        {
            mGlobalTags = globalTags;
        }

        static public TransformBlock<IndexPipelineItem<TFile, TDir>, IndexPipelineItem<TFile, TDir>> BuildBlock(Dictionary<string, List<string>> globalTags)
        {
            var harvester = new PipelineAddGlobalTags<TFile, TDir>(globalTags);

            return new TransformBlock<IndexPipelineItem<TFile, TDir>,
                    IndexPipelineItem<TFile, TDir>>(
                        harvester.AddGlobalTags,
                        new ExecutionDataflowBlockOptions
                        {
                            NameFormat = "Transform Global Tags",
                            BoundedCapacity = 10,
                            MaxDegreeOfParallelism = 20,
                            MaxMessagesPerTask = 20,
                        });
        }

        public IndexPipelineItem<TFile, TDir> AddGlobalTags(IndexPipelineItem<TFile, TDir> item)
        {
            try
            {
                foreach (var key in mGlobalTags.Keys)
                {
                    // Each value under a key becomes its own tag, so {"dept": ["a", "b"]} adds
                    // (dept, a) and (dept, b).
                    foreach (var v in mGlobalTags[key])
                    {
                        item.Tags.Add(new Tuple<string, string>(key, v));
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged at debug level and marks the item as Error instead of
                // faulting the block; tags added before the failure stay on the item, and it still
                // goes downstream.
                LOG.Debug(e);
                item.Status = CreateContentStatus.Error;
            }

            return item;
        }
    }
}

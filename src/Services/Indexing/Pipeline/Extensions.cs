/*
 * Links several dataflow sources to one target and, on request, completes the target once every
 * source has completed.
 */
using AVAIL.Infrastructure.Interfaces;
using AVAIL.NamedPipe;
using Hydrogen.Net.Core.Extensions;
using Hydrogen.Net.Core.Interfaces;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Services;
using Hydrogen.Net.Services.Indexing.Pipeline.Blocks;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks.Dataflow;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    public static class Extensions
    {
        public static void LinkTo<T>(this IReadOnlyCollection<System.Threading.Tasks.Dataflow.ISourceBlock<T>> sources, System.Threading.Tasks.Dataflow.ITargetBlock<T> target, bool propagateCompletion)
        {
            foreach (var source in sources)
                source.LinkTo(target);

            // Links are made without options, so no single source completes the target; completion
            // waits on all sources, and ContinueWith runs whether they finished normally, faulted
            // or were cancelled.
            if (propagateCompletion)
                System.Threading.Tasks.Task
                    .WhenAll(sources.Select(source => source.Completion))
                    .ContinueWith(c => target.Complete());
        }
    }
}

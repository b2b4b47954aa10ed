/*
 * Turns a flat list of filters joined by AND/OR associations into sets. Consecutive AND-joined
 * filters share a set, and any other association starts a new set. An item matches the group when
 * any set matches, so the group is an OR of ANDs.
 */
using System.Collections.Generic;
using System.Linq;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Filtering
{
    public class FilterGroup
    {
        public FilterType Type { get; set; }

        private List<FilterSet> mFilterSets;

        public FilterGroup(IContentFilterGroup filterGroup)
        {
            BuildFilterSets(filterGroup.Filters);
        }

        public bool ItemMatched(PipelineItem<System.IO.FileInfo, System.IO.DirectoryInfo> item, bool isInclusion)
        {
            return mFilterSets.Any(set => set.ItemMatched(item, isInclusion));
        }

        /// <summary>
        /// For example, A(NONE), B(AND), C(OR), D(AND) yields the sets {A, B} and {C, D}. The first
        /// set is created before the loop, so an empty filter list leaves one empty set.
        /// </summary>
        private void BuildFilterSets(IEnumerable<IIndexFilter> filters)
        {
            mFilterSets = new List<FilterSet>();
            mFilterSets.Add(new FilterSet());
            
            foreach (var filter in filters)
            {
                if (filter.PreviousAssociation == FilterAssociation.AND ||
                	filter.PreviousAssociation == FilterAssociation.NONE)
                {
                    mFilterSets[mFilterSets.Count - 1].AddFilter(filter);
                }
                else
                {
                    mFilterSets.Add(new FilterSet());
                    mFilterSets[mFilterSets.Count - 1].AddFilter(filter);
                }
            }
        }
    }
}

/*
 * Holds the AND-joined filters of one set. Folder-only filters are also kept in a second
 * collection. Directories are judged by those folder filters alone, while files must pass every
 * filter in the set.
 */
using System.Collections.Generic;
using System.Linq;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Filtering
{
    public class FilterSet
    {
        private HashSet<IFilterAction> mAllFilters;
        private HashSet<IFilterAction> mDirectoryFilters;

        public FilterSet()
        {
            mAllFilters = new HashSet<IFilterAction>();
            mDirectoryFilters = new HashSet<IFilterAction>();
        }

        public bool ItemMatched(PipelineItem<System.IO.FileInfo, System.IO.DirectoryInfo> item, bool isInclusion)
        {
            // A file must satisfy every filter, including folder-only ones, and an empty set
            // matches any file.
            if (!item.IsDirectory)
            {
                return mAllFilters.All(filter => filter.Filter(item));
            }

            // The double negation means at least one folder filter matches. With no folder
            // filters, an inclusion check lets the directory through and an exclusion check does
            // not remove it.
            if (isInclusion)
            {
                return mDirectoryFilters.Count == 0 ||
                       !mDirectoryFilters.All(filter => !filter.Filter(item));
            }

            return mDirectoryFilters.Count != 0 &&
                   !mDirectoryFilters.All(filter => !filter.Filter(item));
        }

        public void AddFilter(IIndexFilter filter)
        {
            // The same action object goes into both collections when the filter is folder-only.
            FilterAction newAction = new FilterAction(filter);
            mAllFilters.Add(newAction);

            if (filter.AppliesTo == AVAIL.Infrastructure.FilterAppliesTo.FOLDERS_ONLY)
            {
                mDirectoryFilters.Add(newAction);
            }
        }
    }
}

/*
 * Combines filter groups. For inclusion, every group must match the item; for exclusion, one
 * matching group is enough. With no groups, inclusion matches because All on an empty set is true,
 * and exclusion does not match.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Filtering
{
    public class FilterGroupSet
    {
        /// <summary>
        /// Uses the default reference equality, so adding the same group object twice keeps a
        /// single copy.
        /// </summary>
        private HashSet<FilterGroup> mFilterGroups;

        public FilterGroupSet()
        {
            mFilterGroups = new HashSet<FilterGroup>();
        }

        public bool ItemMatched(PipelineItem<FileInfo, DirectoryInfo> item, bool isInclusion)
        {
            return isInclusion
                ? mFilterGroups.All(filterGroup => filterGroup.ItemMatched(item, isInclusion))
                : mFilterGroups.Any(filterGroup => filterGroup.ItemMatched(item, isInclusion));
        }

        public void AddFilterGroup(FilterGroup filterGroup)
        {
            mFilterGroups.Add(filterGroup);
        }
    }
}

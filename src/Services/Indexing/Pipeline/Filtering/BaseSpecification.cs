/*
 * Base for filter checks on pipeline items. Each subclass holds a condition string and an
 * applies-to scope and implements Check. The shared helper breaks an item's folder path into the
 * pieces that filters compare against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Helpers;
using Common.Logging;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Filtering
{
    internal abstract class BaseSpecification
    {
        public string mCondition;
        public FilterAppliesTo mAppliesTo;

        public BaseSpecification(FilterAppliesTo appliesTo, string condition)
        {
            mAppliesTo = appliesTo;
            mCondition = condition;
        }

        public abstract bool Check(PipelineItem<FileInfo, DirectoryInfo> item);

        /// <summary>
        /// A directory uses its own path and a file uses its parent folder. Outer backslashes are
        /// trimmed and the path is split on the platform separator, then the whole path is
        /// appended. For example, C:\a\b\ gives C:, a, b and C:\a\b.
        /// </summary>
        public List<string> GetDirectoriesForFiltering(PipelineItem<FileInfo, DirectoryInfo> item)
        {
            string path = item.IsDirectory
                ? item.FileInfo.FullName.Trim(new[] { '\\' })
                : item.FileInfo.DirectoryName.Trim(new[] { '\\' });

            return new List<string>(path.Split(Path.DirectorySeparatorChar))
            {
                path
            };
        }

        protected static readonly ILog LOG = LogManager.GetLogger("Avail.Stream");
    }
}

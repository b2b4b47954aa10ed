/*
 * Carries what one indexing run needs: the destination channel, the sources to scan, a temp path
 * and a content threshold. It also holds the filter groups, extension exclusions, dynamic paths
 * and global tags that apply while scanning.
 */
using System;
using System.Collections.Generic;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A request to index folders or web pages into a channel.
    /// </summary>
    public interface IIndexJob
    {
        Guid ID { get; }

        DateTime DateCreated { get; }

        IIndexChannel DestinationChannel { get; }

        /// <summary>
        /// SequenceId and Content are the only settable members. Everything else is fixed once the
        /// job exists.
        /// </summary>
        Guid SequenceId { get; set; }

        IList<string> SourceToScan { get; }

        IList<IIndexContent> Content { get; set; }

        string TempPath { get; }

        int ContentThreshold { get; }

        IEnumerable<string> ExtensionExclusions { get; }

        IList<IDynamicPath> DynamicPaths { get; }

        Dictionary<string, List<string>> GlobalTags { get; }

        bool CanImportFolderTags { get; }

        IEnumerable<IContentFilterGroup> FilterGroups { get; }
    }
}

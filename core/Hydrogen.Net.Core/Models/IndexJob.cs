using System;
using System.Collections.Generic;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using Newtonsoft.Json;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// A request to index folders or web pages (<see cref="SourceToScan"/>) into a channel. It is
    /// kept in the job cache file as JSON until it is done.
    /// </summary>
    public class IndexJob : IIndexJob
    {
        private const string TEMP_FOLDER = "AvailIndexJobs";

        public IndexJob()
        {
            ID = Guid.NewGuid();
            TempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), TEMP_FOLDER, ID.ToString());
        }

        public Guid ID { get; set; }

        public DateTime DateCreated { get; set; } = DateTime.UtcNow;

        [JsonConverter(typeof(ConcreteTypeConverter<Channel>))]
        public IIndexChannel DestinationChannel { get; set; }

        public Guid SequenceId { get; set; }

        public IList<string> SourceToScan { get; set; } = new List<string>();

        [JsonConverter(typeof(ConcreteListTypeConverter<IIndexContent, IndexContent>))]
        public IList<IIndexContent> Content { get; set; } = new List<IIndexContent>();

        /// <summary>
        /// Working folder of the job (thumbnails), deleted when the job ends.
        /// </summary>
        public string TempPath { get; set; }

        public int ContentThreshold { get; set; }

        public IEnumerable<string> ExtensionExclusions { get; set; } = new List<string>();

        [JsonConverter(typeof(ConcreteListTypeConverter<IDynamicPath, DynamicPath>))]
        public IList<IDynamicPath> DynamicPaths { get; set; } = new List<IDynamicPath>();

        public Dictionary<string, List<string>> GlobalTags { get; set; } = new Dictionary<string, List<string>>();

        public bool CanImportFolderTags { get; set; }

        [JsonConverter(typeof(ConcreteListTypeConverter<IContentFilterGroup, ContentFilterGroup>))]
        public IEnumerable<IContentFilterGroup> FilterGroups { get; set; } = new List<IContentFilterGroup>();
    }

    /// <summary>
    /// A base path that indexed locations name by its id.
    /// </summary>
    public class DynamicPath : IDynamicPath
    {
        public Guid Id { get; set; }

        public string Path { get; set; }
    }

    /// <summary>
    /// A group of index filters that includes or excludes items.
    /// </summary>
    public class ContentFilterGroup : IContentFilterGroup
    {
        public FilterType Type { get; set; }

        [JsonConverter(typeof(ConcreteListTypeConverter<IIndexFilter, IndexFilter>))]
        public IEnumerable<IIndexFilter> Filters { get; set; } = new List<IIndexFilter>();
    }

    /// <summary>
    /// One filter of an index job, e.g. names ending with ".tmp".
    /// </summary>
    public class IndexFilter : IIndexFilter
    {
        public FilterFunction Function { get; set; }

        public FilterAppliesTo AppliesTo { get; set; }

        public string Parameter { get; set; }

        public FilterAssociation PreviousAssociation { get; set; }
    }
}

using System.IO;
using System.Linq;
using AVAIL.Infrastructure;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Filtering
{
    /// <summary>
    /// Shared check of the name-based specifications. A folder filter (or a directory item) is
    /// met when any folder on the item's path matches; a file filter when the file name matches,
    /// with or without its extension.
    /// </summary>
    internal abstract class NameSpecification : BaseSpecification
    {
        protected NameSpecification(FilterAppliesTo appliesTo, string condition) : base(appliesTo, condition)
        {
        }

        public override bool Check(PipelineItem<FileInfo, DirectoryInfo> item)
        {
            if (mAppliesTo == FilterAppliesTo.FOLDERS_ONLY || item.IsDirectory)
            {
                return GetDirectoriesForFiltering(item).Any(Matches);
            }

            return Matches(item.FileInfo.Name) || Matches(Path.GetFileNameWithoutExtension(item.FileInfo.Name));
        }

        protected abstract bool Matches(string name);
    }
}

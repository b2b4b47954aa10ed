using System;
using System.IO;
using AVAIL.Infrastructure;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Filtering
{
    /// <summary>
    /// Met by a file whose extension is the condition (which the factory gives a leading period),
    /// ignoring case; never by a directory.
    /// </summary>
    internal class FileTypeSpecification : BaseSpecification
    {
        public FileTypeSpecification(FilterAppliesTo appliesTo, string condition) : base(appliesTo, condition)
        {
        }

        public override bool Check(PipelineItem<FileInfo, DirectoryInfo> item)
        {
            return !item.IsDirectory && string.Equals(item.FileInfo.Extension, mCondition, StringComparison.OrdinalIgnoreCase);
        }
    }
}

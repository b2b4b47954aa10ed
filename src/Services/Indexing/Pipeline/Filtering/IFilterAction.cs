using System.IO;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Filtering
{
    public interface IFilterAction
    {
        bool Filter(PipelineItem<FileInfo, DirectoryInfo> item);
    }
}

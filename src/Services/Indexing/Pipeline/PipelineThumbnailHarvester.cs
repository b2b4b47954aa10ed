/*
 * Fetches preview images for each file through the add-in service and saves them under a temporary
 * folder, recording the saved files on the item. BuildBlock wraps an instance's async Transform in
 * a transform block holding up to 100 items.
 */
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Helpers;
using System.IO;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    class PipelineThumbnailHarvester
    {
        protected IAddinService AddinService { get; set; }
        protected string TempPath { get; set; }

        public PipelineThumbnailHarvester(IAddinService addinService, string tempPath)
        {
            AddinService = addinService;
            TempPath = tempPath;
        }

        static public TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>, IndexPipelineItem<FileInfo, DirectoryInfo>> BuildBlock(
            IAddinService addinService,
            string tempPath)
        {
            var harvestThumbnail = new PipelineThumbnailHarvester(addinService, tempPath);

            // The block uses the default parallelism of 1, and an exception from Transform is not
            // caught, so it faults the block.
            return new TransformBlock<IndexPipelineItem<FileInfo, DirectoryInfo>,
                    IndexPipelineItem<FileInfo, DirectoryInfo>>(async item => await harvestThumbnail.Transform(item),
                    new ExecutionDataflowBlockOptions
                    {
                        BoundedCapacity = 100,
                        NameFormat = nameof(PipelineThumbnailHarvester)
                    });
        }

        async Task<IndexPipelineItem<FileInfo, DirectoryInfo>> Transform(IndexPipelineItem<FileInfo, DirectoryInfo> item)
        {
            var result = await ThumbnailHelper.GetVirtualizedThumbnailAsync(item.FileInfo.FullName, AddinService, false);

            // Both previews must be valid, or neither is saved and the item passes on unchanged.
            if (ThumbnailHelper.IsValidImage(result.SmallPreview.Value) && ThumbnailHelper.IsValidImage(result.LargePreview.Value))
            {
                // One GUID names both files, so each file name is that GUID, an underscore and the
                // preview's UploadExtension.
                var guid = System.Guid.NewGuid().ToString();
                item.SmallThumbnail = ThumbnailHelper.SaveBitmapToFile(result.SmallPreview, Path.Combine(TempPath, guid + "_" + result.SmallPreview.UploadExtension));
                item.LargeThumbnail = ThumbnailHelper.SaveBitmapToFile(result.LargePreview, Path.Combine(TempPath, guid + "_" + result.LargePreview.UploadExtension));
            }

            return item;
        }
    }
}

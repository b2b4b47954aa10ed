using System;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Common.Logging;
using HtmlAgilityPack;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Blocks
{
    /// <summary>
    /// Reads each page with HtmlAgilityPack into the item's Document. A page that cannot be read
    /// keeps a null Document, so it is still indexed and titled by its URL.
    /// </summary>
    internal class PipelineUrlDocumentLoader
    {
        private static readonly ILog INDEX_LOG = LogManager.GetLogger("ContentIndexing");

        static public TransformBlock<IndexPipelineItem<Uri, Uri>, IndexPipelineItem<Uri, Uri>> BuildBlock()
        {
            return new TransformBlock<IndexPipelineItem<Uri, Uri>, IndexPipelineItem<Uri, Uri>>(
                new PipelineUrlDocumentLoader().LoadDocument,
                new ExecutionDataflowBlockOptions
                {
                    NameFormat = "Load Web Page",
                    BoundedCapacity = 10,
                    MaxDegreeOfParallelism = 10,
                });
        }

        public async Task<IndexPipelineItem<Uri, Uri>> LoadDocument(IndexPipelineItem<Uri, Uri> item)
        {
            if (item.HasError)
            {
                return item;
            }

            try
            {
                var web = new HtmlWeb { UseCookies = true };
                var document = await web.LoadFromWebAsync(item.FileInfo.AbsoluteUri);
                // An answer that is not a success (e.g. a 404 error page) is not the page.
                if ((int)web.StatusCode >= 200 && (int)web.StatusCode <= 299)
                {
                    item.Document = document;
                }
            }
            catch (Exception ex)
            {
                INDEX_LOG.WarnFormat("Error reading web page. Error Message:{0}, Url:{1}", ex.Message, item.FileInfo);
            }

            return item;
        }
    }
}

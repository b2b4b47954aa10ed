/*
 * Logs each failed item's error message and file as a warning, inside an ActionBlock that consumes
 * items and passes nothing on.
 */
using Common.Logging;
using System.Threading.Tasks.Dataflow;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
	internal class PipelineError<TType, TDir>
	{
		private static readonly ILog LOG = LogManager.GetLogger("ContentIndexing");

		public static ActionBlock<IndexPipelineItem<TType, TDir>> BuildBlock()
		{
			return new ActionBlock<IndexPipelineItem<TType, TDir>>(new PipelineError<TType, TDir>().PerformAction);
		}

		private void PerformAction(IndexPipelineItem<TType, TDir> item)
		{
			LOG.WarnFormat("Error indexing content. Error Message:{0}, Name:{1}", item.ErrorMessage, item.FileInfo);
		}
	}
}

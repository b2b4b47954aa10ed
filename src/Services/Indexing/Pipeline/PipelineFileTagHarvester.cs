/*
 * Fills the tag stage with a single block: items entering TargetBlock pass through the
 * folder-structure harvester to SourceBlock, and completion propagates along both links.
 */
using System.IO;
using System.Threading.Tasks.Dataflow;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
	internal class PipelineFileTagHarvester : PipelineTagHarvester<FileInfo, DirectoryInfo>
	{
		public PipelineFileTagHarvester()
		{
			BuildIntermediatePipeline();
		}

		private void BuildIntermediatePipeline()
		{
			var folderStructureHarvester = PipelineHarvestFolderStructure.BuildBlock();

			var linkOptions = new DataflowLinkOptions { PropagateCompletion = true };

			TargetBlock.LinkTo(folderStructureHarvester, linkOptions);
			folderStructureHarvester.LinkTo(SourceBlock, linkOptions);
		}
	}
}

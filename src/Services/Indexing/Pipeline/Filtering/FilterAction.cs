/*
 * Adapts one configured index filter to IFilterAction. It builds the filter's specification once
 * at construction and hands each Filter call to that specification's Check.
 */
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Filtering
{
    internal class FilterAction : IFilterAction
    {
        private BaseSpecification mSpec;

        public FilterAction(IIndexFilter filter)
        {
            mSpec = new SpecificationFactory().Create(filter);
        }

        public bool Filter(PipelineItem<System.IO.FileInfo, System.IO.DirectoryInfo> item)
        {
            return mSpec.Check(item);
        }
    }
}

using System;
using AVAIL.Infrastructure;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Filtering
{
    internal class ContainingSpecification : NameSpecification
    {
        public ContainingSpecification(FilterAppliesTo appliesTo, string condition) : base(appliesTo, condition)
        {
        }

        protected override bool Matches(string name)
        {
            return name.IndexOf(mCondition, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}

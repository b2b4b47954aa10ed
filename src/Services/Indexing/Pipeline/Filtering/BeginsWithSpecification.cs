using System;
using AVAIL.Infrastructure;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Filtering
{
    internal class BeginsWithSpecification : NameSpecification
    {
        public BeginsWithSpecification(FilterAppliesTo appliesTo, string condition) : base(appliesTo, condition)
        {
        }

        protected override bool Matches(string name)
        {
            return name.StartsWith(mCondition, StringComparison.OrdinalIgnoreCase);
        }
    }
}

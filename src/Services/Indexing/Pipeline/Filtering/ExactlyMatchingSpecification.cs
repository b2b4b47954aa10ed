using System;
using AVAIL.Infrastructure;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Filtering
{
    internal class ExactlyMatchingSpecification : NameSpecification
    {
        public ExactlyMatchingSpecification(FilterAppliesTo appliesTo, string condition) : base(appliesTo, condition)
        {
        }

        protected override bool Matches(string name)
        {
            return string.Equals(name, mCondition, StringComparison.OrdinalIgnoreCase);
        }
    }
}

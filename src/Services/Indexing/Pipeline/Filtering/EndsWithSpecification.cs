using System;
using AVAIL.Infrastructure;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Filtering
{
    internal class EndsWithSpecification : NameSpecification
    {
        public EndsWithSpecification(FilterAppliesTo appliesTo, string condition) : base(appliesTo, condition)
        {
        }

        protected override bool Matches(string name)
        {
            return name.EndsWith(mCondition, StringComparison.OrdinalIgnoreCase);
        }
    }
}

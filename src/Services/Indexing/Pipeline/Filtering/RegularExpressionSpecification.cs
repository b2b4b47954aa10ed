using System.Text.RegularExpressions;
using AVAIL.Infrastructure;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Filtering
{
    /// <summary>
    /// The condition is a .NET pattern matched ignoring case; an invalid pattern throws on Check.
    /// </summary>
    internal class RegularExpressionSpecification : NameSpecification
    {
        public RegularExpressionSpecification(FilterAppliesTo appliesTo, string condition) : base(appliesTo, condition)
        {
        }

        protected override bool Matches(string name)
        {
            return Regex.IsMatch(name, mCondition, RegexOptions.IgnoreCase);
        }
    }
}

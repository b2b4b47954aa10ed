/*
 * Maps each filter's function to the specification class for it, passing the filter's scope and
 * parameter through unchanged.
 */
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Filtering
{
    internal class SpecificationFactory
    {
        private const string PERIOD = ".";

        public BaseSpecification Create(IIndexFilter filter)
        {
            switch (filter.Function)
            {
                case FilterFunction.BEGINS_WITH:
                    return new BeginsWithSpecification(filter.AppliesTo, filter.Parameter);

                case FilterFunction.ENDS_WITH:
                    return new EndsWithSpecification(filter.AppliesTo, filter.Parameter);

                case FilterFunction.CONTAINING:
                    return new ContainingSpecification(filter.AppliesTo, filter.Parameter);

                case FilterFunction.EXACTLY_MATCHING:
                    return new ExactlyMatchingSpecification(filter.AppliesTo, filter.Parameter);

                case FilterFunction.REGULAR_EXPRESSION:
                    return new RegularExpressionSpecification(filter.AppliesTo, filter.Parameter);

                // File-type parameters are made to start with a period, so "pdf" and ".pdf" both
                // become ".pdf" before the specification receives them.
                case FilterFunction.FILE_TYPE:
                    string condition = filter.Parameter;
                    if (!condition.StartsWith(PERIOD))
                    {
                        condition = PERIOD + condition;
                    }

                    return new FileTypeSpecification(filter.AppliesTo, condition);

                // Any function not listed above returns null, and FilterAction stores that as its
                // specification.
                default:
                    return null;
            }
        }
    }
}

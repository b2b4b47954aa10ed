/*
 * Tests a file's length in bytes against a numeric condition, using the comparison operator chosen
 * when the filter was configured.
 */
using System;
using System.IO;
using AVAIL.Infrastructure;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.Services.Indexing.Pipeline.Filtering
{
    internal class FileSizeSpecification : BaseSpecification
    {
        private ConditionalOperator mConditionalOperator;
        
        public FileSizeSpecification(FilterAppliesTo appliesTo, string condition, ConditionalOperator conditionalOperator) : base(appliesTo, condition)
        {
            mConditionalOperator = conditionalOperator;
        }

        /// <summary>
        /// The condition is parsed with Int64.Parse on every call, so a non-numeric condition
        /// throws FormatException here, not at construction. For example, condition 1024 with
        /// GREATER_THAN matches a 2048-byte file and rejects a 1024-byte one.
        /// </summary>
        public override bool Check(PipelineItem<FileInfo, DirectoryInfo> item)
        {
            bool matches = false;
            switch (mConditionalOperator)
            {
                case ConditionalOperator.EQUAL_TO:
                    if (item.FileInfo.Length == Int64.Parse(mCondition))
                    {
                        matches = true;
                    }
                    break;

                case ConditionalOperator.GREATER_THAN:
                    if (item.FileInfo.Length > Int64.Parse(mCondition))
                    {
                        matches = true;
                    }
                    break;

                case ConditionalOperator.LESS_THAN:
                    if (item.FileInfo.Length < Int64.Parse(mCondition))
                    {
                        matches = true;
                    }
                    break;

                case ConditionalOperator.GREATER_THAN_OR_EQUAL_TO:
                    if (item.FileInfo.Length >= Int64.Parse(mCondition))
                    {
                        matches = true;
                    }
                    break;

                case ConditionalOperator.LESS_THAN_OR_EQUAL_TO:
                    if (item.FileInfo.Length <= Int64.Parse(mCondition))
                    {
                        matches = true;
                    }
                    break;

                // Any operator outside the five handled above logs an error and leaves matches
                // false, so the item counts as not matching.
                default:
                    LOG.Error("Error Filtering by File Size: Bad conditional operator chosen. Please check your filters");
                    break;
            }

            return matches;
        }
    }
}

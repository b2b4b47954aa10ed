/*
 * Base for analytics events. Category, action and label are fixed by the constructor, while custom
 * dimensions can be added later through SetCustomDimension and read back through a read-only
 * interface.
 */
using System.Collections.Generic;

namespace AvailAnalytics.Activities
{
    /// <summary>
    /// An analytics event: category, action and label, with optional custom dimensions.
    /// </summary>
    public abstract class EventActivity
    {
        private readonly Dictionary<CustomDimension, string> mCustomDimensions = new Dictionary<CustomDimension, string>();

        protected EventActivity(string category, string action, string label)
        {
            Category = category;
            Action = action;
            Label = label;
        }

        public string Category { get; private set; }

        public string Action { get; private set; }

        public string Label { get; private set; }

        public IReadOnlyDictionary<CustomDimension, string> CustomDimensions
        {
            get { return mCustomDimensions; }
        }

        public void SetCustomDimension(CustomDimension dimension, string value)
        {
            // Uses indexer assignment, so setting a dimension twice keeps the last value. For
            // example, setting ChannelName to "A" and then "B" leaves "B".
            mCustomDimensions[dimension] = value;
        }
    }
}

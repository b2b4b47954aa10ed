using System;
using System.Diagnostics;

namespace AvailAnalytics.Activities
{
    /// <summary>
    /// An analytics event that measures the time from its creation to when it is read.
    /// </summary>
    public class AutoTimedEventActivity : EventActivity
    {
        private readonly Stopwatch mStopwatch = Stopwatch.StartNew();

        public AutoTimedEventActivity(string category, string action, string label)
            : base(category, action, label)
        {
        }

        public TimeSpan Elapsed
        {
            get { return mStopwatch.Elapsed; }
        }
    }
}

using AVAIL.Infrastructure.Interfaces;

namespace AvailAnalytics.Activities
{
    /// <summary>
    /// An analytics event with a count, e.g. the number of items added to a channel.
    /// </summary>
    public class AvailEventActivity : EventActivity
    {
        public AvailEventActivity(string category, string action, string label, int value)
            : base(category, action, label)
        {
            Value = value;
        }

        public int Value { get; private set; }

        public string SourceMode { get; set; }

        public IChannel Channel { get; set; }
    }
}

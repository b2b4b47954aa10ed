namespace AVAIL.Infrastructure.Events
{
    /// <summary>
    /// Base of every event handed out by <see cref="EventAggregator"/>.
    /// </summary>
    public abstract class EventBase
    {
    }
}

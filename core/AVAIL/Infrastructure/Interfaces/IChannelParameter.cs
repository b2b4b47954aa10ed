namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A tag key known in a channel.
    /// </summary>
    public interface IChannelParameter
    {
    }
}

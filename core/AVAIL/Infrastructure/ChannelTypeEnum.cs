namespace AVAIL.Infrastructure
{
    /// <summary>
    /// Kind of a channel.
    /// </summary>
    public enum ChannelTypeEnum
    {
        INDEX,
        Marketplace
    }
}

namespace AVAIL.Infrastructure.Analytics.Enums
{
    /// <summary>
    /// Custom dimensions of a plug-in analytics event.
    /// </summary>
    public enum Dimension
    {
        ChannelId,
        ChannelName,
        ContentId,
        ContentName,
        HarvestParentId
    }
}

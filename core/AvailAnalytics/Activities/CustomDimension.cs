namespace AvailAnalytics.Activities
{
    /// <summary>
    /// Custom dimensions an analytics event can carry.
    /// </summary>
    public enum CustomDimension
    {
        UsageMode,
        ChannelId,
        ChannelName
    }
}

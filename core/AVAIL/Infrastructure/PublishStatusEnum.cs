namespace AVAIL.Infrastructure
{
    /// <summary>
    /// Whether a channel has been published to the cloud.
    /// </summary>
    public enum PublishStatusEnum
    {
        NOT_PUBLISHED
    }
}

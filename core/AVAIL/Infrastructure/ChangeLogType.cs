namespace AVAIL.Infrastructure
{
    /// <summary>
    /// Kind of a channel change-log entry.
    /// </summary>
    public enum ChangeLogType
    {
        PublishError
    }
}

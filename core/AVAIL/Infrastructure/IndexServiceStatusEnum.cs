namespace AVAIL.Infrastructure
{
    /// <summary>
    /// State of the index service.
    /// </summary>
    public enum IndexServiceStatusEnum
    {
        Completed,
        Busy
    }
}

namespace AVAIL.Infrastructure
{
    /// <summary>
    /// State of an index or upload job. Both spellings of the callers are kept (Starting/Started, Complete/Completed).
    /// </summary>
    public enum IndexJobStatusEnum
    {
        pending,
        Starting,
        Started,
        InProcess,
        Complete,
        Completed,
        Error
    }
}

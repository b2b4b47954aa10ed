namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Outcome of an index pipeline stage for one item.
    /// </summary>
    public enum CreateContentStatus
    {
        Success,
        Error,
        FileError,
        FileInUse
    }
}

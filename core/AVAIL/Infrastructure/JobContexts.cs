namespace AVAIL.Infrastructure
{
    /// <summary>
    /// Cloud back end a publish job runs against.
    /// </summary>
    public enum JobContexts
    {
        AWS
    }
}

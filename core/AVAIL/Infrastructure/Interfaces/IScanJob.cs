namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A request to look for a moved content file.
    /// </summary>
    public interface IScanJob
    {
        /// <summary>
        /// The path where the content was expected.
        /// </summary>
        string LocationToScan { get; }
    }
}

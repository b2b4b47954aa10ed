namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// The account's plan settings.
    /// </summary>
    public interface IPlan
    {
        string DownloadLocation { get; set; }
    }
}

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A place (path or URL) where a content item is found.
    /// </summary>
    public interface ILocation
    {
        string Value { get; set; }
    }
}

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Size or form of a content thumbnail.
    /// </summary>
    public enum ThumbnailType
    {
        None,
        Small,
        SmallOutline,
        Large,
        Square
    }
}

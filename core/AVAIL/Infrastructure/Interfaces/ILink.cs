namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A shareable link to library items.
    /// </summary>
    public interface ILink
    {
    }
}

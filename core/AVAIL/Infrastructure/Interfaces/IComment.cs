namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A comment on a content item.
    /// </summary>
    public interface IComment
    {
    }
}

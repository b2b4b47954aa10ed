namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A flag set on a content item.
    /// </summary>
    public interface IFlag
    {
    }
}

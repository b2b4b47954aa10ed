namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A tag (key and value) on a content item.
    /// </summary>
    public interface IParameter
    {
        string Key { get; }

        string Value { get; set; }
    }
}

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Configuration of the account's dynamic paths.
    /// </summary>
    public interface IDynamicPathConfig
    {
    }
}

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A kind of flag the account offers; becomes the flag's tag.
    /// </summary>
    public interface IFlagConfiguration
    {
        string Key { get; }

        string Value { get; }
    }
}

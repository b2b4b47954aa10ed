namespace AVAIL.Elements.Interfaces
{
    /// <summary>
    /// Storage of the element SDK's files.
    /// </summary>
    public interface IFileStorage
    {
    }
}

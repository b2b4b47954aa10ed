using AVAIL.Elements.Interfaces;

namespace AVAIL.Elements.Implementations
{
    /// <summary>
    /// File storage of the element SDK.
    /// </summary>
    public class BinaryFileStorage : IFileStorage
    {
    }
}

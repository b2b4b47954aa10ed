using System;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A base path replaced by its id in indexed locations.
    /// </summary>
    public interface IDynamicPath
    {
        Guid Id { get; }

        string Path { get; }
    }
}

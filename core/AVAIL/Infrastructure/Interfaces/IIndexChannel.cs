using System;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// A channel content is indexed into.
    /// </summary>
    public interface IIndexChannel
    {
        Guid Id { get; }

        string Name { get; }
    }
}

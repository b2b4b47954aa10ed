using System.Collections.Generic;
using Avail.Plugin;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// The add-ins loaded into the program.
    /// </summary>
    public interface IAddinService
    {
        /// <summary>
        /// The tag generators of the add-ins that handle <paramref name="filePath"/>.
        /// </summary>
        IEnumerable<ITagGenerator> GetTagGenerators(string filePath);
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avail.Plugin;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Plugins
{
    /// <summary>
    /// The add-ins' tag generators, registered per file extension.
    /// </summary>
    public class AddinService : IAddinService, IAddinRegisterService
    {
        private readonly Dictionary<string, List<ITagGenerator>> mTagGenerators = new Dictionary<string, List<ITagGenerator>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registers a tag generator for files with the extension (".rvt" or "rvt").
        /// </summary>
        public void RegisterTagGenerator(string extension, ITagGenerator tagGenerator)
        {
            lock (mTagGenerators)
            {
                var key = "." + extension.TrimStart('.');
                if (!mTagGenerators.TryGetValue(key, out var generators))
                {
                    mTagGenerators[key] = generators = new List<ITagGenerator>();
                }

                generators.Add(tagGenerator);
            }
        }

        /// <summary>
        /// The tag generators registered for the file's extension.
        /// </summary>
        public IEnumerable<ITagGenerator> GetTagGenerators(string path)
        {
            lock (mTagGenerators)
            {
                return mTagGenerators.TryGetValue(Path.GetExtension(path) ?? string.Empty, out var generators)
                    ? generators.ToList()
                    : Enumerable.Empty<ITagGenerator>();
            }
        }
    }
}

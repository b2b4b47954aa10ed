using System.Collections.Generic;

namespace Avail.Plugin
{
    /// <summary>
    /// Supplied by an add-in: makes tags for a file it handles.
    /// </summary>
    public interface ITagGenerator
    {
        IEnumerable<KeyValuePair<string, string>> GenerateTags(string filePath);
    }
}

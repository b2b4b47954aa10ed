using System.Collections.Generic;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// Application settings the server hands out after sign-in (name and value).
    /// </summary>
    public class ApplicationConfiguration
    {
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }
}

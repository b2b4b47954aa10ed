namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// A file waiting to be hashed in the background (a row of the deferred hashing table).
    /// </summary>
    public class HashJob
    {
        public string Location { get; set; }

        public bool InProcess { get; set; }
    }
}

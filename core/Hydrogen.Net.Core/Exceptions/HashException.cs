using System;

namespace Hydrogen.Net.Core.Exceptions
{
    /// <summary>
    /// A file could not be hashed; the cause is the inner exception.
    /// </summary>
    public class HashException : Exception
    {
        public HashException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

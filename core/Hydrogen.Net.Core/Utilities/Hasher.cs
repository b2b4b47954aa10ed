/*
 * Computes a file's SHA-256 digest and returns it base64-encoded, which makes a 44-character
 * string. It reads the whole file through one stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Hydrogen.Net.Core.Exceptions;

namespace Hydrogen.Net.Core.Utilities
{
    /// <summary>
    /// Computes content hashes (the Avaid): SHA-256 of the file, base64.
    /// </summary>
    public class Hasher
    {
        public string ComputeHash(FileInfo file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            try
            {
                using (var stream = file.OpenRead())
                using (var sha256 = SHA256.Create())
                {
                    return Convert.ToBase64String(sha256.ComputeHash(stream));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is System.Security.SecurityException)
            {
                throw new HashException("Error computing hash of " + file.FullName, ex);
            }
        }
    }
}

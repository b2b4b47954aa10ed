/*
 * Hashes a byte array with MD5 and returns the 16-byte digest as Base64 text of 24 characters.
 */
namespace Hydrogen.Net.Utilities
{
    using System;
    using System.Collections.Concurrent;
    using System.Security.Cryptography;

    public static class HashUtility
    {
        public static string ComputeHash(byte[] bytes)
        {
            using (var provider = new MD5CryptoServiceProvider())
            {
                return Convert.ToBase64String(provider.ComputeHash(bytes));
            }
        }
    }
}

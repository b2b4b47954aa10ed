/*
 * Copies a SecureString into an ordinary managed string through an unmanaged buffer that is zeroed
 * and freed however the copy ends.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Hydrogen.Net.Core.Extensions
{
    public static class SecureStringExtension
    {
        /// <summary>
        /// The plain text of <paramref name="secureString"/>; null for null.
        /// </summary>
        public static string ConvertToUnsecureString(this SecureString secureString)
        {
            if (secureString == null)
            {
                return null;
            }

            // Declared outside the try so the finally block can reach it.
            IntPtr pointer = IntPtr.Zero;
            try
            {
                pointer = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                // PtrToStringUni reads the buffer up to its terminating null character.
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}

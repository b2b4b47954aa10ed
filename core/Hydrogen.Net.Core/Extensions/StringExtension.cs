using System;

namespace Hydrogen.Net.Core.Extensions
{
    public static class StringExtension
    {
        /// <summary>
        /// True for an absolute http or https URL; false for null, paths and other schemes.
        /// </summary>
        public static bool IsValidUrl(this string value)
        {
            Uri uri;
            return !string.IsNullOrWhiteSpace(value)
                && Uri.TryCreate(value, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}

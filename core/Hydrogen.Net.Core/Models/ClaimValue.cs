/*
 * Turns a claim's text into the type a caller asks for, giving default(T) instead of throwing when
 * the text is null or does not parse.
 */
using System;
using System.Globalization;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// Converts a claim's string value to the type a GetObject caller asks for.
    /// </summary>
    internal static class ClaimValue
    {
        public static T Convert<T>(string value)
        {
            if (value == null)
            {
                return default(T);
            }

            // Nullable targets are parsed as their underlying type, e.g. T = Guid? parses a Guid,
            // and the boxed Guid unboxes to Guid? in the final cast.
            var targetType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                object result;
                if (targetType == typeof(string))
                {
                    result = value;
                }
                else if (targetType == typeof(bool))
                {
                    result = bool.Parse(value);
                }
                else if (targetType == typeof(Guid))
                {
                    result = Guid.Parse(value);
                }
                else if (targetType == typeof(DateTime))
                {
                    // RoundtripKind keeps a trailing Z as a UTC DateTime instead of converting it
                    // to local time.
                    result = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }
                else if (targetType.IsEnum)
                {
                    // Enum names match case-insensitively; numeric text is also accepted by
                    // Enum.Parse.
                    result = Enum.Parse(targetType, value, true);
                }
                else
                {
                    result = System.Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
                }

                return (T)result;
            }
            catch (FormatException)
            {
                return default(T);
            }
            catch (InvalidCastException)
            {
                return default(T);
            }
            catch (OverflowException)
            {
                return default(T);
            }
            catch (ArgumentException)
            {
                // Enum.Parse throws this for a name that is not defined.
                return default(T);
            }
        }
    }
}

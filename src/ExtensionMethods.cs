/*
 * Provides lenient conversions for loosely typed values, such as data read from the registry.
 * Objects go through ToString. Strings are trimmed, lower-cased and then matched against fixed
 * lists of true and false words. Each converter returns whether the conversion worked and puts the
 * value in its out parameter, which stays false or 0 when it fails.
 */
using System;
using System.Linq;

namespace weldaVo.Work.Tools
{
    public static class ExtensionMethods
    {
        private static readonly string[] _trueStringValues = { "t", "true", "y", "yes", "1" };

        private static readonly string[] _falseStringValues = { "f", "false", "n", "no", "0" };

        public static bool ToBoolean(this object value, out bool result)
        {
            if (value == null)
            {
                result = false;
                return false;
            }

            return ToBoolean(value.ToString(), out result);
        }

        /// <summary>
        /// Example: " Yes " becomes "yes" and gives result true with return true. "maybe" matches
        /// neither list, so it returns false and result stays false. Null or whitespace returns
        /// false before either list is checked.
        /// </summary>
        public static bool ToBoolean(this string value, out bool result)
        {
            result = false;

            try
            {
                value = value?.Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(value))
                {
                    return false;
                }

                if (_trueStringValues.Any(s => s == value))
                {
                    result = true;
                    return true;
                }

                if (_falseStringValues.Any(s => s == value))
                {
                    result = false;
                    return true;
                }
            }
            catch
            {
                // ignored
            }

            return false;
        }

        public static bool ToInteger(this object value, out int result)
        {
            if (value == null)
            {
                result = 0;
                return false;
            }

            // Uses int.TryParse, so "1.0", "" or a value that overflows int all return false with
            // result 0.
            return int.TryParse(value.ToString(), out result);
        }

        public static string ToLowerString(this bool value)
        {
            return value.ToString().ToLowerInvariant();
        }
    }
}

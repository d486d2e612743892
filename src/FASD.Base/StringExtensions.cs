using System;

namespace LORDALIX.FASD.Base
{
    public static class StringExtensions
    {
        /// <summary>string.Contains with a comparison, which net48 lacks.</summary>
        public static bool Contains(this string source, string value, StringComparison comparisonType)
        {
            return source.IndexOf(value, comparisonType) >= 0;
        }
    }
}

using System.Collections;

namespace global.helper
{
    public static class Extensions
    {
        public static bool IsDictionary(this object value)
        {
            return value is IDictionary;
        }

        /// <summary>
        /// Whether Convert.ToDecimal reads the text as a number in the current culture.
        /// </summary>
        public static bool IsNumeric(this string value)
        {
            decimal number;
            return decimal.TryParse(value, out number);
        }
    }
}

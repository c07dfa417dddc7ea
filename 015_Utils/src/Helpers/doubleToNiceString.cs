using System;
using System.Globalization;

namespace Utils
{
    public static class doubleToNiceString
    {
        /// <summary>
        /// Rounds to the given number of significant digits and writes the invariant culture form
        /// without trailing zeros, so the text parses back with CultureInfo.InvariantCulture.
        /// With allowExponent, values of 10^significantDigits and above or below 0.001 are
        /// written with an exponent, e.g. 12345 with 3 digits gives "1.23E+4".
        /// </summary>
        public static string ToNiceString(this double value, int significantDigits, bool allowExponent = false)
        {
            if (value == 0 || double.IsNaN(value) || double.IsInfinity(value))
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }

            int exponent = (int)Math.Floor(Math.Log10(Math.Abs(value)));
            if (allowExponent && (exponent >= significantDigits || exponent < -3))
            {
                return value.ToString("0." + new string('#', significantDigits - 1) + "E+0", CultureInfo.InvariantCulture);
            }

            int decimals = significantDigits - 1 - exponent;
            if (decimals < 0)
            {
                double step = Math.Pow(10, -decimals);
                value = Math.Round(value / step) * step;
                decimals = 0;
            }
            return value.ToString("0." + new string('#', decimals), CultureInfo.InvariantCulture);
        }
    }
}

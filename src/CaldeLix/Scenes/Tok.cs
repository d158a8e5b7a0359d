/*
 * Shared drawing helpers. T resolves a theme color by resource key with gray as the fallback, and
 * N formats a number with the invariant culture.
 */
using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes
{
    internal static class Tok
    {
        public static Color T(string key)
        {
            if (Application.Current?.Resources.TryGetValue(key, out object v) == true && v is Color c)
            {
                return c;
            }
            return Colors.Gray;
        }

        /// <summary>
        /// Always uses "." as the decimal separator; by default 0.5 becomes "0.50".
        /// </summary>
        public static string N(double v, string fmt = "0.00") => v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
    }
}

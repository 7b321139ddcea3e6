/*
 * Number-text conversions fixed to the invariant culture, so "1.5" reads the same on any locale;
 * unparseable text returns the given default.
 */
using System.Globalization;

namespace DorsaRo.Core
{
    internal static class Txt
    {
        public static string Inv(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);

        public static float F(string s, float padrao = 0f)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : padrao;
        }

        public static int I(string s, int padrao = 0)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : padrao;
        }
    }
}

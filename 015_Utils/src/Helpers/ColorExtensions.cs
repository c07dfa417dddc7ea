using System.Windows.Media;

namespace Utils
{
    public static class ColorExtensions
    {
        /// <summary>
        /// "#RRGGBB", the form gnuplot and NiceColors use; alpha is left out.
        /// </summary>
        public static string ToHexString(this Color color)
        {
            return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }
    }
}

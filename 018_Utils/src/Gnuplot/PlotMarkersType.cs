/*
 * Numeric codes for how a series is drawn, from points to filled bands.
 */
namespace Gnuplot
{
    public enum PlotMarkersType
    {
        Points = 1,
        Line = 2,
        PointsAndLines = 3,
        Bar = 4,
        FillBetweenLines = 5
    }
}

/*
 * Four sides of a plot where a legend can sit.
 */
namespace Utils.Enums
{
    public enum LegendPosition
    {
        Top,
        Bottom,
        Left,
        Right
    }
}

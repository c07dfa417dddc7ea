// Stand-in for SciChart's SciChart.Charting.ChartModifiers.CursorModifier (SciChart is not served): the
// modifier that follows the mouse over a chart with a crosshair. The stand-in draws no crosshair; a
// derived modifier gets the surface's mouse moves as any modifier does.
namespace SciChart.Charting.ChartModifiers
{
    public class CursorModifier : ChartModifierBase
    {
    }
}

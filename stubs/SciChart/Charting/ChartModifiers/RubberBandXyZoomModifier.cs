// Stand-in for SciChart's SciChart.Charting.ChartModifiers.RubberBandXyZoomModifier (SciChart is not served):
// dragging a rectangle with the ExecuteOn mouse button zooms the surface's axes to the rectangle.
using System.Windows;
using SciChart.Charting.Visuals;
using SciChart.Core.Utility.Mouse;
using SciChart.Data.Model;

namespace SciChart.Charting.ChartModifiers
{
    public enum ExecuteOn
    {
        MouseLeftButton,
        MouseMiddleButton,
        MouseRightButton,
    }

    public class RubberBandXyZoomModifier : ChartModifierBase
    {
        private Point? dragStart;

        public ExecuteOn ExecuteOn { get; set; } = ExecuteOn.MouseLeftButton;

        public bool IsXAxisOnly { get; set; }

        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            if (MatchesExecuteOn(e.MouseButtons, ExecuteOn))
                dragStart = e.MousePoint;
        }

        public override void OnModifierMouseUp(ModifierMouseArgs e)
        {
            if (MatchesExecuteOn(e.MouseButtons, ExecuteOn) && dragStart.HasValue)
                PerformZoom(dragStart.Value, e.MousePoint);
            dragStart = null;
        }

        protected bool MatchesExecuteOn(MouseButtons buttons, ExecuteOn executeOn)
        {
            switch (executeOn)
            {
                case ExecuteOn.MouseLeftButton:
                    return (buttons & MouseButtons.Left) != 0;
                case ExecuteOn.MouseMiddleButton:
                    return (buttons & MouseButtons.Middle) != 0;
                default:
                    return (buttons & MouseButtons.Right) != 0;
            }
        }

        /// <summary>
        /// Sets the axes' visible ranges to the data values under the two corners (in the surface's
        /// pixels); a rectangle without width or height leaves them as they are.
        /// </summary>
        protected void PerformZoom(Point startPoint, Point endPoint)
        {
            if (ParentSurface == null || startPoint.X == endPoint.X || (!IsXAxisOnly && startPoint.Y == endPoint.Y))
                return;
            var xAxis = ParentSurface.XAxis;
            if (xAxis != null)
            {
                var x = xAxis.GetCurrentCoordinateCalculator();
                var x1 = x.GetDataValue(startPoint.X);
                var x2 = x.GetDataValue(endPoint.X);
                xAxis.VisibleRange = new DoubleRange(System.Math.Min(x1, x2), System.Math.Max(x1, x2));
            }
            var yAxis = ParentSurface.YAxis;
            if (yAxis != null && !IsXAxisOnly)
            {
                var y = yAxis.GetCurrentCoordinateCalculator();
                var y1 = y.GetDataValue(startPoint.Y);
                var y2 = y.GetDataValue(endPoint.Y);
                yAxis.VisibleRange = new DoubleRange(System.Math.Min(y1, y2), System.Math.Max(y1, y2));
            }
        }
    }
}

/*
 * Extends rubber-band zooming so the zoom rectangle keeps the chart surface's height-to-width
 * ratio. A matching button press records the start point. On release, the end point is moved to
 * fix the rectangle's ratio, then handed to the base class, which performs the zoom.
 */
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals;
using SciChart.Core.Extensions;
using SciChart.Core.Utility.Mouse;
using System.Windows;
using System;

namespace QuadrantsBeamPositioning.Views
{
    public class KeepAspectRationXyZoomModifier:RubberBandXyZoomModifier
    {
        private Point dragStart;
        private Point dragEnd;

        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            //set start point of the zoom when the ExecuteOn mouse button is pressed
            base.OnModifierMouseDown(e);
            if (!MatchesExecuteOn(e.MouseButtons, base.ExecuteOn))
                return;
            dragStart = new Point(e.MousePoint.X, e.MousePoint.Y);
        }

        public override void OnModifierMouseUp(ModifierMouseArgs e)
        {
            if (!MatchesExecuteOn(e.MouseButtons, base.ExecuteOn))
            {
                base.OnModifierMouseUp(e);
                return;
            }
            dragEnd = new Point(e.MousePoint.X, e.MousePoint.Y);
            //Adjust the end point so the rectangle keeps the surface's height to width ratio
            var dx = dragEnd.X-dragStart.X;
            var dy= dragEnd.Y-dragStart.Y;
            var maxAllowedRatio = (ParentSurface as SciChartSurface).ActualHeight / (ParentSurface as SciChartSurface).ActualWidth;
            // A drag steeper than the surface keeps its width and has its height clipped;
            // otherwise the width follows the height, keeping each sign. Example: an 800x400
            // surface gives 0.5, so dx=100, dy=80 (0.8) becomes dy=50.
            if (Math.Abs(dy/dx) > maxAllowedRatio)
            {
                dy = maxAllowedRatio * Math.Abs(dx)*Math.Sign(dy);
            }
            else
            {
                dx = ((Math.Abs(dy) / maxAllowedRatio)*Math.Sign(dx));
            }
            dragEnd=new Point(dragStart.X+dx, dragStart.Y+dy);

            // Replacing the mouse point makes the base class zoom to the corrected corner instead
            // of the cursor.
            e.MousePoint = dragEnd;
            base.OnModifierMouseUp(e);
        }
    }
    
}

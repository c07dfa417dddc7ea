/*
 * Renders a list of CurvePoint values onto a SciChart render context, turning each point's Input
 * and Output into pixels through the render pass's X and Y coordinate calculators. Draw walks the
 * visible point range and, for each neighbouring pair, draws the connecting segment according to
 * the second point's Function, then a marker at both ends. Brushes and pens are built once in the
 * constructor and reused for every primitive this instance draws.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Mint.OpticalSystem;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Drawing.Common;

namespace Garlic.SciChartExtensions
{
    class Drawer
    {
        /// <summary>
        /// A square whose corners sit PointSize * OneOverSqrt2 from the centre on each axis fits
        /// inside a circle of radius PointSize.
        /// </summary>
        private static readonly double OneOverSqrt2 = 1 / Math.Sqrt(2);
        /// <summary>
        /// Sine and cosine of 120 degrees, used to rotate a triangle vertex about its centre.
        /// </summary>
        private static readonly double Sin120 = Math.Sin(Math.PI * 2 / 3);
        private static readonly double Cos120 = Math.Cos(Math.PI * 2 / 3);

        /// <summary>
        /// The point, selected-point and curve brushes are cast to SolidColorBrush to build pens,
        /// so any other Brush type makes this constructor throw InvalidCastException.
        /// </summary>
        public Drawer(double pointSize, Brush pointColor, Brush selectedPointColor, Brush curveLineColor, IRenderContext2D renderContext, IRenderPassData renderPassData)
        {
            if (renderPassData == null)
            {
                throw new ArgumentNullException("renderPassData", "renderPassData is null.");
            }

            if (renderContext == null)
            {
                throw new ArgumentNullException("renderContext", "renderContext is null.");
            }

            this.PointSize = pointSize;
            this.PointColor = pointColor;
            this.SelectedPointColor = selectedPointColor;
            this.CurveLineColor = curveLineColor;
            this.RenderContext = renderContext;
            this.RenderPassData = renderPassData;

            this.PointBrush = this.RenderContext.CreateBrush(this.PointColor, 1.0, TextureMappingMode.PerPrimitive);
            this.SelectedPointBrush = this.RenderContext.CreateBrush(this.SelectedPointColor, 1.0, TextureMappingMode.PerPrimitive);
            this.CurvePen = this.RenderContext.CreatePen(((SolidColorBrush)this.CurveLineColor).Color, true, 1, 1.0, null, PenLineCap.Round);
            this.PointPen = this.RenderContext.CreatePen(((SolidColorBrush)this.PointColor).Color, true, 0.5f, 1.0, null, PenLineCap.Round);
            this.SelectedPointPen = this.RenderContext.CreatePen(((SolidColorBrush)this.SelectedPointColor).Color, true, 0.5f, 1.0, null, PenLineCap.Round);
        }

        private IPen2D PointPen { get; }

        private IPen2D SelectedPointPen { get; }

        private IBrush2D PointBrush { get; }

        private IBrush2D SelectedPointBrush { get; }

        private IPen2D CurvePen { get; }

        private Brush PointColor { get; }

        private Brush SelectedPointColor { get; }

        private Brush CurveLineColor { get; }

        private IRenderContext2D RenderContext { get; }

        private IRenderPassData RenderPassData { get; }

        private double PointSize { get; }

        /// <summary>
        /// Maps one point to pixels: Input on the X axis and Output on the Y axis.
        /// </summary>
        private Point CreatePoint(List<CurvePoint> curvePoints, int index)
        {
            var x = this.RenderPassData.XCoordinateCalculator.GetCoordinate(curvePoints[index].Input);
            var y = this.RenderPassData.YCoordinateCalculator.GetCoordinate(curvePoints[index].Output);
            
            return new Point(x, y);
        }

        /// <summary>
        /// With exactly one point only its marker is drawn, since there is no segment. Otherwise
        /// each index from PointRange.Min + 1 to PointRange.Max is joined to the index before it,
        /// so a point inside the range gets its marker drawn twice, once per adjoining segment.
        /// </summary>
        public void Draw(List<CurvePoint> curvePoints)
        {
            if (curvePoints.Count == 1)
            {
                var point = this.CreatePoint(curvePoints, 0);
                DrawPoint(this.RenderContext, curvePoints[0], point);
                return;
            }

            for (int pointIndex = this.RenderPassData.PointRange.Min + 1; pointIndex <= this.RenderPassData.PointRange.Max; pointIndex++)
            {
                DrawTwoPointsSegment(curvePoints, pointIndex);
            }
        }

        private void DrawTwoPointsSegment(List<CurvePoint> curvePoints, int secondPointIndex)
        {
            var firstPointIndex = secondPointIndex - 1;
            var firstPointCenter = CreatePoint(curvePoints, firstPointIndex);
            var secondPointCenter = CreatePoint(curvePoints, secondPointIndex);
            if (curvePoints[secondPointIndex].Function == CurveFunction.RightStep)
            {
                // A right step runs horizontally at the first point's height to the second point's
                // X, then vertically to the second point.
                this.RenderContext.DrawLine(CurvePen, firstPointCenter, new Point(secondPointCenter.X, firstPointCenter.Y));
                this.RenderContext.DrawLine(CurvePen, new Point(secondPointCenter.X, firstPointCenter.Y), secondPointCenter);
            }
            else if (curvePoints[secondPointIndex].Function == CurveFunction.Linear)
            {
                this.RenderContext.DrawLine(CurvePen, firstPointCenter, secondPointCenter);
            }
            else
            {
                //Just draw a line to "help out"
                
                var current = firstPointCenter;
                
                // Samples every 2 pixels, from the first point's X (clamped so it never starts
                // below 0) up to the second point's X. At each sample it asks CurvePointHelpers
                // for the output at that data value over the whole list, and it joins the samples
                // with short lines. For example, from X 10 to X 15 the samples fall at 10, 12 and
                // 14.
                var startingPoint = firstPointCenter.X >= 0 ? firstPointCenter.X : 0;
                for (var x = startingPoint; x < secondPointCenter.X; x += 2)
                {
                    var output = Mint.OpticalSystem.CurvePointHelpers.CalculateOutputAtSpecificWavelength(this.RenderPassData.XCoordinateCalculator.GetDataValue(x), curvePoints);
                    var newCenter = new Point(x, this.RenderPassData.YCoordinateCalculator.GetCoordinate(output));
                    this.RenderContext.DrawLine(CurvePen, current, newCenter);
                    current = newCenter;
                }
                
                // Closes the remaining gap to the exact second point, or the whole gap when the
                // loop never ran.
                this.RenderContext.DrawLine(CurvePen, current, secondPointCenter);
            }

            DrawPoint(this.RenderContext, curvePoints[firstPointIndex], firstPointCenter);
            DrawPoint(this.RenderContext, curvePoints[secondPointIndex], secondPointCenter);
        }

        /// <summary>
        /// Picks the selected or normal brush and pen, then draws a square for None, a triangle for
        /// Linear and a circle for Spline; any other Function, such as RightStep, gets no marker.
        /// </summary>
        private void DrawPoint(IRenderContext2D renderContext, CurvePoint point, Point firstPointCenter)
        {
            var brush = point.IsSelected ? this.SelectedPointBrush : PointBrush;
            var pen = point.IsSelected ? this.SelectedPointPen : this.PointPen;

            switch (point.Function)
            {
                case CurveFunction.None:
                    // The square is filled between opposite corners at centre ± PointSize/√2; with
                    // PointSize 4 each corner is about 2.83 pixels off on both axes, giving a side
                    // of about 5.66.
                    renderContext.FillRectangle(brush, new Point(firstPointCenter.X + OneOverSqrt2 * this.PointSize, firstPointCenter.Y + OneOverSqrt2 * this.PointSize), new Point(firstPointCenter.X - OneOverSqrt2 * this.PointSize, firstPointCenter.Y - OneOverSqrt2 * this.PointSize), 0);
                    break;
                case CurveFunction.Linear:
                    renderContext.FillPolygon(brush, this.GetPointsOfTriangle(firstPointCenter, this.PointSize));
                    break;
                case CurveFunction.Spline:
                    // Radii of 1.4 times PointSize make the circle larger than the square and
                    // triangle markers.
                    renderContext.DrawEllipse(pen, brush, firstPointCenter, this.PointSize * 1.4, this.PointSize * 1.4);
                    break;
            }
        }

        /// <summary>
        /// Builds an equilateral triangle with circumradius radius. The top vertex sits radius
        /// above the centre, since screen Y grows downward, and each next vertex is the previous
        /// one rotated 120 degrees about the centre. With radius 1 the offsets are (0, -1), (0.87,
        /// 0.5) and (-0.87, 0.5).
        /// </summary>
        private IEnumerable<Point> GetPointsOfTriangle(Point centerPoint, double radius)
        {
            var topPoint = new Point(centerPoint.X, centerPoint.Y - radius);
            var rightPoint = new Point(
                centerPoint.X + (Cos120 * (topPoint.X - centerPoint.X) - Sin120 * (topPoint.Y - centerPoint.Y)),
                centerPoint.Y + (Sin120 * (topPoint.X - centerPoint.X) + Cos120 * (topPoint.Y - centerPoint.Y)));
            var leftPoint = new Point(
                centerPoint.X + (Cos120 * (rightPoint.X - centerPoint.X) - Sin120 * (rightPoint.Y - centerPoint.Y)),
                centerPoint.Y + (Sin120 * (rightPoint.X - centerPoint.X) + Cos120 * (rightPoint.Y - centerPoint.Y)));

            // Vertices are listed in order around the outline: top, right, left and back to top.
            return new List<Point> { topPoint, rightPoint, leftPoint, topPoint };
        }
    }
}

// Stand-in for SciChart's SciChart.Drawing.Common (SciChart is not served): the 2D render context that
// custom series draw into during a render pass, with its pens and brushes. Nothing renders here, so no
// render context is ever made.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace SciChart.Drawing.Common
{
    public enum TextureMappingMode
    {
        PerScreen,
        PerPrimitive,
    }

    public interface IPen2D : IDisposable
    {
    }

    public interface IBrush2D : IDisposable
    {
    }

    public interface IRenderContext2D
    {
        IBrush2D CreateBrush(Brush brush, double opacity = 1.0, TextureMappingMode textureMappingMode = TextureMappingMode.PerScreen);

        IPen2D CreatePen(Color color, bool antiAliasing, float strokeThickness, double opacity = 1.0, double[] strokeDashArray = null, PenLineCap strokeEndLineCaps = PenLineCap.Round);

        void DrawLine(IPen2D pen, Point pt1, Point pt2);

        void FillRectangle(IBrush2D brush, Point pt1, Point pt2, double gradientRotationAngle = 0);

        void FillPolygon(IBrush2D brush, IEnumerable<Point> points);

        void DrawEllipse(IPen2D strokePen, IBrush2D fillBrush, Point center, double width, double height);
    }
}

// Stand-in for SciChart's SciChart.Core.Utility.Mouse (SciChart is not served): the mouse event a
// chart surface hands its modifiers, with the point relative to the surface and the button.
using System;
using System.Windows;

namespace SciChart.Core.Utility.Mouse
{
    [Flags]
    public enum MouseButtons
    {
        None = 0,
        Left = 1,
        Middle = 2,
        Right = 4,
    }

    public class ModifierMouseArgs : EventArgs
    {
        public ModifierMouseArgs(Point mousePoint, MouseButtons mouseButtons)
        {
            MousePoint = mousePoint;
            MouseButtons = mouseButtons;
        }

        public Point MousePoint { get; set; }

        public MouseButtons MouseButtons { get; }

        public bool Handled { get; set; }
    }
}

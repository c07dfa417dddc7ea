// Stand-in for the SpinnakerNET camera SDK (a device; not served): the GUI's histogram, a plain WinForms
// control that draws the grey-level histogram of the last raw image it was given.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SpinnakerNET.GUI.WinFormControls
{
    public class HistogramControlInternal : UserControl
    {
        private readonly object sync = new object();
        private int[] histogram;

        public HistogramControlInternal()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        public void UpdateCameraImage(IManagedImage rawImage, Bitmap convertedImage)
        {
            var statistics = new ManagedImageStatistics();
            rawImage.CalculateStatistics(statistics);
            uint rangeMin = 0, rangeMax = 0, pixelValueMin = 0, pixelValueMax = 0, numPixelValues = 0;
            float mean = 0;
            var levels = new int[256];
            statistics.GetStatistics(StatisticsChannel.StatisticsChannel_Grey, ref rangeMin, ref rangeMax, ref pixelValueMin, ref pixelValueMax, ref numPixelValues, ref mean, levels);
            lock (sync)
                histogram = levels;
            Redraw();
        }

        public void Cleanup()
        {
            lock (sync)
                histogram = null;
            Redraw();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int[] levels;
            lock (sync)
                levels = histogram;
            if (levels == null || ClientSize.Width == 0)
                return;
            var highest = Math.Max(1, levels.Max());
            var barWidth = ClientSize.Width / (float)levels.Length;
            for (var level = 0; level < levels.Length; level++)
            {
                var barHeight = ClientSize.Height * (float)levels[level] / highest;
                e.Graphics.FillRectangle(Brushes.SteelBlue, level * barWidth, ClientSize.Height - barHeight, Math.Max(1, barWidth), barHeight);
            }
        }

        private void Redraw()
        {
            if (IsHandleCreated)
                BeginInvoke((Action)Invalidate);
        }
    }
}

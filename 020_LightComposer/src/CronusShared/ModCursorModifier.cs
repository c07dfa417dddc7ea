/*
 * Extends the chart cursor so that, on each mouse move, it hit-tests the first renderable series
 * at the pointer and takes the X value as a wavelength in nm. When a calibration is set and that
 * wavelength lies inside it, the nearest calibration point's GDD ranges become the text in
 * GDDForCurrentX; otherwise that text is emptied. Both property setters skip change notification
 * when the value is unchanged.
 */
using static LightComposer.CompressorCalculator;
using System;
using System.Linq;
using System.Windows;
using SciChart.Charting.ChartModifiers;
using static MoreLinq.Extensions.MinByExtension;
using static MoreLinq.Extensions.FirstOrDefaultExtension;

namespace LightComposer.CronusShared
{
    public class ModCursorModifier: CursorModifier
    {
        public static readonly DependencyProperty GDDCalibrationProperty = DependencyProperty.Register(
            nameof(GDDCalibration), typeof(GDDCalibrationInfo), typeof(ModCursorModifier));

        public GDDCalibrationInfo GDDCalibration
        {
            get => (GDDCalibrationInfo)GetValue(GDDCalibrationProperty);
            set
            {
                if (Equals(GDDCalibration, value))
                    return;

                SetValue(GDDCalibrationProperty, value);
                OnPropertyChanged(nameof(GDDCalibration));
            }
        }

        private string _gddForCurrentX;

        public string GDDForCurrentX
        {
            get => _gddForCurrentX;
            private set
            {
                if (string.Equals(_gddForCurrentX, value, StringComparison.Ordinal))
                    return;

                _gddForCurrentX = value;
                OnPropertyChanged(nameof(GDDForCurrentX));
            }
        }

        public override void OnModifierMouseMove(SciChart.Core.Utility.Mouse.ModifierMouseArgs e)
        {
            var relativePoint = GetPointRelativeTo(e.MousePoint, ModifierSurface);

            // Only the first series is tested; First throws if the surface has no series.
            var test = ParentSurface.RenderableSeries.First();
            
            var hit = test.HitTestProvider.HitTest(relativePoint, true);

            if (hit.XValue == null)
            {
                GDDForCurrentX = "";
                return;
            }

            double wavelengthNm = (double)hit.XValue;

            // The first and last points act as bounds, so with points at 700 and 900 nm a cursor
            // at 950 nm gives empty text.
            if (GDDCalibration != null &&
                wavelengthNm >= GDDCalibration.Points.First().Wavelength &&
                wavelengthNm <= GDDCalibration.Points.Last().Wavelength)
            {
                // MinBy returns every point tied for the smallest distance; with points at 700 and
                // 750 nm, a cursor at 725 nm ties both and the earlier one is kept.
                var closestCalibrationPoint =
                    GDDCalibration.Points.MinBy(d => Math.Abs(d.Wavelength - wavelengthNm)).FirstOrDefault();
                
                // N0 rounds to whole numbers with group separators, so 1234.6 to 2000 gives "1,235
                // to 2,000" in an English culture.
                var items = closestCalibrationPoint.GDDRanges.Select(item => $"{item.From:N0} to {item.To:N0}")
                    .ToList();

                GDDForCurrentX = string.Join(", ", items) ;
                return;
            }

            GDDForCurrentX = "";

        }
    }
}

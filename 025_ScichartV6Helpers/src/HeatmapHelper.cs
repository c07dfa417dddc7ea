/*
 * Builds heatmap colour palettes for SciChart, each available with gradient stops spaced either
 * linearly or geometrically between a minimum and a maximum. HeatmapColorMapCollection creates
 * three named maps from the ColorMaps lists for one shared maximum and selects the first. Its
 * SetMaximum pushes a new maximum to every map. Each HeatmapColorMap keeps both palettes built,
 * swaps Palette when IsLog changes, and rebuilds both whenever the maximum moves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using SciChart.Charting.Visuals.RenderableSeries;

namespace ScichartV6Helpers
{
    public class HeatmapColorMapCollection
    {
        public ObservableCollection<HeatmapColorMap> Maps { get; } = new ObservableCollection<HeatmapColorMap>();
        public HeatmapColorMap SelectedColorMap { get; set; } = new HeatmapColorMap();

        public HeatmapColorMapCollection(double maximumValue)
        {
            // Linear palettes start at 0, while log palettes start at 1e-4 of the maximum, because
            // a zero minimum would put every stop but the last at offset 0 in CreateLogPalette.
            // Example: a maximum of 500 gives a log minimum of 0.05.
            var min = 0;
            var minLog = 0.0001 * maximumValue;


            Maps.Add(new HeatmapColorMap("Viridis", false, ColorMaps.Viridis, min, minLog, maximumValue));
            Maps.Add(new HeatmapColorMap("Tricolour", false, ColorMaps.Tricolour, min, minLog,  maximumValue));
            Maps.Add(new HeatmapColorMap("GrayScale", false, ColorMaps.GrayScale, min, minLog, maximumValue));
            

            // The selection starts at Viridis, the first map added.
            SelectedColorMap = Maps.First();
        }

        public void SetMaximum(double maximum)
        {
            foreach (var m in Maps)
            {
                m.SetMaximum(maximum);
            }
        }

        /// <summary>
        /// Index 0 of each list becomes the lowest stop. Each property builds a new list on every
        /// read, so a caller's changes do not affect other maps.
        /// </summary>
        public static class ColorMaps
        {
            public static List<Color> Tricolour => new List<Color>()
            {
                Color.FromRgb(5, 48, 97),
                Color.FromRgb(32, 100, 170),
                Color.FromRgb(67, 147, 195),
                Color.FromRgb(144, 196, 221),
                Color.FromRgb(209, 229, 240),
                Color.FromRgb(247, 246, 246),
                Color.FromRgb(253, 219, 199),
                Color.FromRgb(243, 163, 128),
                Color.FromRgb(214, 96, 77),
                Color.FromRgb(176, 23, 42),
                Color.FromRgb(103, 0, 31)
            };
            public static List<Color> Viridis => new List<Color>
            {
                Color.FromRgb(68, 1, 84),
                Color.FromRgb(72, 21, 103),
                Color.FromRgb(72, 38, 119),
                Color.FromRgb(69, 55, 129),
                Color.FromRgb(64, 71, 136),
                Color.FromRgb(57, 86, 140),
                Color.FromRgb(51, 99, 141),
                Color.FromRgb(45, 112, 142),
                Color.FromRgb(40, 125, 142),
                Color.FromRgb(35, 138, 141),
                Color.FromRgb(31, 150, 139),
                Color.FromRgb(32, 163, 135),
                Color.FromRgb(41, 175, 127),
                Color.FromRgb(60, 187, 117),
                Color.FromRgb(85, 198, 103),
                Color.FromRgb(115, 208, 85),
                Color.FromRgb(149, 216, 64),
                Color.FromRgb(184, 222, 41),
                Color.FromRgb(220, 227, 25),
                Color.FromRgb(253, 231, 37)
            };
            /// <summary>
            /// Ten grey levels about 255/9 apart, from black up to white.
            /// </summary>
            public static List<Color> GrayScale
                => Enumerable.Range(0, 10).Select(d => (byte) (d*28.333333333333332)).Select(d => Color.FromRgb(d, d, d)).ToList();
        }

    }

    public class HeatmapColorMap
    {
        public string Name { get; set; } = "";
        public double MinLinear { get; private set; }
        public double MinLog { get; private set; } = 0.0001;
        public double Max { get; private set; }
        public HeatmapColorPalette Palette { get; private set; }

        private HeatmapColorPalette LinearPalette { get; set; }
        private HeatmapColorPalette LogPalette { get; set; }

        private List<Color> Colors { get; }

        private bool _IsLog { get; set; }
        /// <summary>
        /// Switching scale only repoints Palette at an already built palette, and nothing is
        /// recreated.
        /// </summary>
        public bool IsLog
        {
            get { return _IsLog; }
            set
            {
                _IsLog = value;
                Palette = value ? LogPalette : LinearPalette;
            }
        }
        public string NameWithIsLogInfo => this.Name + (this.IsLog ? " (Log)" : "");

        /// <summary>
        /// MinLog is scaled with the maximum to keep the same ratio. With an old maximum of zero,
        /// MinLog starts at 1e-4 of the new maximum.
        /// </summary>
        public void SetMaximum(double maximum)
        {
            var oldMax = Max;
            this.Max = maximum;
            // Example: Max 100 with MinLog 0.01 raised to 200 gives MinLog 0.02. MinLinear is left
            // unchanged.
            this.MinLog = oldMax == 0 ? 0.0001 * Max : this.MinLog * (Max/oldMax);
            ReCreatePalettes();
        }

        /// <summary>
        /// Both palettes are built here, so Palette is usable right after construction.
        /// </summary>
        public HeatmapColorMap(string name, bool isLog, List<Color> colors, double minLinear, double minLog, double max)
        {
            this.MinLinear = minLinear;
            this.MinLog = minLog;
            this.Max = max;
            this.Name = name;

            this.Colors = colors;
            this._IsLog = isLog;
            ReCreatePalettes();
        }

        /// <summary>
        /// Rebuilding both together keeps whichever palette IsLog later selects consistent with the
        /// current MinLog, MinLinear and Max.
        /// </summary>
        private void ReCreatePalettes()
        {
            LogPalette = CreateLogPalette(Colors, MinLog, Max);
            LinearPalette = CreateLinearPalette(Colors, MinLinear, Max);

            Palette = IsLog ? LogPalette : LinearPalette;
        }

        /// <summary>
        /// Leaves Colors and every palette null. HeatmapColorMapCollection uses it for the initial
        /// SelectedColorMap before replacing it.
        /// </summary>
        public HeatmapColorMap()
        {
        }

        private static HeatmapColorPalette CreateLinearPalette(List<Color> colors, double min, double max)
        {
            var customHeatmapColorPalette = new HeatmapColorPalette() { Minimum = min, Maximum = max };
            // Stops are evenly spaced from offset 0 to 1; eleven colours give a step of 0.1.
            var step = (1.0 / (colors.Count - 1));
            for (int i = 0; i < colors.Count; i++)
            {
                customHeatmapColorPalette.GradientStops.Add( new GradientStop( colors[i], 0 + i * step));
            }
            customHeatmapColorPalette.Maximum = max;
            customHeatmapColorPalette.Minimum = min;
            return customHeatmapColorPalette;
        }

        
        private static HeatmapColorPalette CreateLogPalette(List<Color> colors, double min, double max)
        {
            var customHeatmapColorPalette = new HeatmapColorPalette() { Minimum = min, Maximum = max };
            // stepQ is the (n-1)th root of min/max, and colour i sits at stepQ^(n-1-i), so offsets
            // rise geometrically from min/max to 1. Example: min/max 1e-4 with five colours gives
            // stepQ 0.1 and offsets 1e-4, 1e-3, 0.01, 0.1 and 1.
            var stepQ = Math.Pow(min/max, 1.0/(colors.Count - 1));
            for (int i = 0; i < colors.Count; i++)
            {
                customHeatmapColorPalette.GradientStops.Add(new GradientStop(colors[i], Math.Pow(stepQ, colors.Count - i - 1)));
            }
            customHeatmapColorPalette.Maximum = max;
            customHeatmapColorPalette.Minimum = min;
            return customHeatmapColorPalette;
        }
    }
}

/*
 * Builds the heatmap colour maps offered for display. The constructor creates several gradient
 * palettes that share the value range 0..256. It pairs each chosen gradient with a single-colour
 * saturated palette and appends the pairs to Maps in a fixed order, so list indices are stable.
 * Replacing Maps raises PropertyChanged so bound views switch to the new collection, while
 * ObservableCollection itself reports items added to it. The nested Factory builds a fresh
 * collection on every call, so no map instance is shared between callers.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using SciChart.Charting.Visuals.RenderableSeries;

namespace EvmeVia.Cameras.GUI
{
    public class HeatmapColorMapCollection : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Maps; it stays null until the constructor assigns a new collection,
        /// before any map is added.
        /// </summary>
        ObservableCollection<HeatmapColorMap> maps;

        /// <summary>
        /// Informs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invokes <see cref="PropertyChanged"/> event whenever a property value is changed.
        /// </summary>
        /// <param name="propertyName">Name of the property, which raised the event.</param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional invoke makes raising the event with no subscribers a no-op
            // rather than a NullReferenceException.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Ordered list of the available colour maps; index 0 is what Factory.GetDefaultColorMap
        /// hands out.
        /// </summary>
        public ObservableCollection<HeatmapColorMap> Maps
        {
            get => this.maps;
            set
            {
                // ObservableCollection does not override Equals, so this compares references:
                // assigning the same instance raises nothing, but a different collection with
                // identical contents still raises PropertyChanged.
                if (Equals(this.maps, value))
                    return;

                this.maps = value;
                OnPropertyChanged(nameof(Maps));
            }
        }

        /// <summary>
        /// Color map collection constructor
        /// </summary>
        public HeatmapColorMapCollection()
        {
            // This must come before the Maps.Add calls at the end of the constructor, since Maps
            // is null until here.
            Maps = new ObservableCollection<HeatmapColorMap>();

            var defaultPalette = new HeatmapColorPalette()
            {
                Minimum = 0,
                Maximum = 256,
                GradientStops = new ObservableCollection<GradientStop>() { 
                    new GradientStop(Colors.Black, 0.0), 
                    new GradientStop(Color.FromRgb(165, 42, 42), 0.25), 
                    new GradientStop(Colors.Red, 0.5),
                    new GradientStop(Color.FromRgb(254, 249, 0), 0.75),
                    new GradientStop(Color.FromRgb(49, 135, 21), 1) }
            };

            var orchidPalette = new HeatmapColorPalette()
            {
                Minimum = 0,
                Maximum = 256,
                GradientStops = new ObservableCollection<GradientStop>() {
                    new GradientStop(Color.FromRgb(218, 112, 214), 0.0),
                    new GradientStop(Color.FromRgb(255, 255, 255), 0.5),
                    new GradientStop(Color.FromRgb(165, 42, 42), 1) }
            };

            //Viridis
            var viridisPalette = new HeatmapColorPalette()
            {
                Minimum = 0,
                Maximum = 256,
                GradientStops = new ObservableCollection<GradientStop>() {
                    new GradientStop(Color.FromRgb(68, 1, 84), 0),
                    new GradientStop(Color.FromRgb(72, 21, 103), 0.05),
                    new GradientStop(Color.FromRgb(72, 38, 119), 0.1),
                    new GradientStop(Color.FromRgb(69, 55, 129), 0.15),
                    new GradientStop(Color.FromRgb(64, 71, 136), 0.2),
                    new GradientStop(Color.FromRgb(57, 86, 140), 0.25),
                    new GradientStop(Color.FromRgb(51, 99, 141), 0.3),
                    new GradientStop(Color.FromRgb(45, 112, 142), 0.35),
                    new GradientStop(Color.FromRgb(40, 125, 142), 0.4),
                    new GradientStop(Color.FromRgb(35, 138, 141), 0.45),
                    new GradientStop(Color.FromRgb(31, 150, 139), 0.5),
                    new GradientStop(Color.FromRgb(32, 163, 135), 0.55),
                    new GradientStop(Color.FromRgb(41, 175, 127), 0.6),
                    new GradientStop(Color.FromRgb(60, 187, 117), 0.65),
                    new GradientStop(Color.FromRgb(85, 198, 103), 0.7),
                    new GradientStop(Color.FromRgb(115, 208, 85), 0.75),
                    new GradientStop(Color.FromRgb(149, 216, 64), 0.8),
                    new GradientStop(Color.FromRgb(184, 222, 41), 0.85),
                    new GradientStop(Color.FromRgb(220, 227, 25), 0.9),
                    new GradientStop(Color.FromRgb(253, 231, 37), 0.95)
                      }
            };

            // Both stops carry white, so every value from 0 to 256 maps to white. It is the
            // saturated palette for the maps named "Default" and "Viridis".
            var saturationPalette = new HeatmapColorPalette()
            {
                Minimum = 0,
                Maximum = 256,
                GradientStops = new ObservableCollection<GradientStop>() {
                    new GradientStop(Colors.White, 0.0),
                    new GradientStop(Colors.White, 1) }
            };

            var saturationPaletteBlack = new HeatmapColorPalette()
            {
                Minimum = 0,
                Maximum = 256,
                GradientStops = new ObservableCollection<GradientStop>() {
                    new GradientStop(Colors.Black, 0.0),
                    new GradientStop(Colors.Black, 1) }
            };


            // This is a flat red counterpart of the white palette above, used as the saturated
            // palette for "Morgenstemning" and "Grayscale".
            var saturationPaletteRed = new HeatmapColorPalette()
            {
                Minimum = 0,
                Maximum = 256,
                GradientStops = new ObservableCollection<GradientStop>() {
                    new GradientStop(Colors.Red, 0.0),
                    new GradientStop(Colors.Red, 1) }
            };

            var seismicPalette = new HeatmapColorPalette()
            {
                Minimum = 0,
                Maximum = 256,
                GradientStops = new ObservableCollection<GradientStop>() {
                    new GradientStop(Color.FromRgb(5,48,97),0),
                    new GradientStop(Color.FromRgb(32,100,170),0.1),
                    new GradientStop(Color.FromRgb(67,147,195),0.2),
                    new GradientStop(Color.FromRgb(144,196,221),0.3),
                    new GradientStop(Color.FromRgb(209,229,240),0.4),
                    new GradientStop(Color.FromRgb(247,246,246),0.5),
                    new GradientStop(Color.FromRgb(253,219,199),0.6),
                    new GradientStop(Color.FromRgb(243,163,128),0.7),
                    new GradientStop(Color.FromRgb(214,96,77),0.8),
                    new GradientStop(Color.FromRgb(176,23,42),0.9),
                    new GradientStop(Color.FromRgb(103,0,31),1) }
            };

            var jetPalette = new HeatmapColorPalette()
            {
                Minimum = 0,
                Maximum = 256,
                GradientStops = new ObservableCollection<GradientStop>() {
                    new GradientStop(Colors.Black,0),
                    new GradientStop(Colors.CornflowerBlue,0.2),
                    new GradientStop(Colors.DarkGreen,0.4),
                    new GradientStop(Colors.Chartreuse,0.6),
                    new GradientStop(Colors.Yellow,0.8),
                    new GradientStop(Colors.Red,1) }
            };

            // Stop offsets 0..1 span the range 0..256, so the six stops sit at values 0, 51.2,
            // 102.4, 153.6, 204.8 and 256, ending in pure red. This palette backs the map named
            // "Default".
            var galileiPalette = new HeatmapColorPalette()
            {
                Minimum = 0,
                Maximum = 256,
                GradientStops = new ObservableCollection<GradientStop>() {
                    new GradientStop(Color.FromRgb(0,58,126), 0),
                    new GradientStop(Color.FromRgb(100,149,237), 0.2),
                    new GradientStop(Color.FromRgb(0,100,0), 0.4),
                    new GradientStop(Color.FromRgb(127,255,0), 0.6),
                    new GradientStop(Color.FromRgb(255,255,0), 0.8),
                    new GradientStop(Color.FromRgb(255,0,0), 1) }
            };

            // The stops at 0.4 and 0.5 share the colour (160,33,115), so values from about 102.4
            // to 128 render as one flat shade instead of a ramp.
            var morgenPalleteFull = new HeatmapColorPalette()
            {
                Minimum = 0,
                Maximum = 256,
                GradientStops = new ObservableCollection<GradientStop>() {
                    new GradientStop(Color.FromRgb(0,0,0), 0),
                    new GradientStop(Color.FromRgb(5,27,42), 0.1),
                    new GradientStop(Color.FromRgb(19,49,85), 0.2),
                    new GradientStop(Color.FromRgb(80,49,114), 0.3),
                    new GradientStop(Color.FromRgb(160,33,115), 0.4),
                    new GradientStop(Color.FromRgb(160,33,115), 0.5),
                    new GradientStop(Color.FromRgb(224,62,95), 0.6),
                    new GradientStop(Color.FromRgb(247,166,34), 0.7),
                    new GradientStop(Color.FromRgb(252,239,27), 0.8),
                    new GradientStop(Color.FromRgb(255,254,159), 0.9),
                    new GradientStop(Color.FromRgb(255,255,255), 1)}
            };

            // This is a two-stop linear ramp: a value of 128 (offset 0.5) falls midway between
            // black and white, and 64 falls a quarter of the way.
            var grayscalePalette = new HeatmapColorPalette()
            {
                Minimum = 0,
                Maximum = 256,
                GradientStops = new ObservableCollection<GradientStop>() {
                    new GradientStop(Colors.Black, 0),
                    new GradientStop(Colors.White, 1)}
            };
            //https://github.com/BIDS/colormap/blob/master/colormaps.py
            // https://p5js.org/examples/color-color-gradients.html
            // https://matplotlib.org/stable/tutorials/colors/colormaps.html?highlight=viridis
            Maps.Add(new HeatmapColorMap()
            {
                Palette = morgenPalleteFull,
                SaturatedPalette = saturationPaletteRed,
                Name = "Morgenstemning"
            });
            // This is the second map added, so it sits at index 1. The map named "Default" is
            // therefore not the one Factory.GetDefaultColorMap returns.
            Maps.Add(new HeatmapColorMap()
            {
                Palette = galileiPalette,
                SaturatedPalette = saturationPalette,
                Name = "Default"
            });
            // Viridis sits at index 2 and uses the white saturated palette, like "Default".
            Maps.Add(new HeatmapColorMap()
            {
                Palette = viridisPalette,
                SaturatedPalette = saturationPalette,
                Name = "Viridis"
            });
            // Grayscale is added last, at index 3, and pairs the black-to-white ramp with the red
            // saturated palette.
            Maps.Add(new HeatmapColorMap()
            {
                Palette = grayscalePalette,
                SaturatedPalette = saturationPaletteRed,
                Name = "Grayscale"
            });
        }

        /// <summary>
        /// These are static helpers, and each one constructs a complete new
        /// HeatmapColorMapCollection; nothing is cached between calls.
        /// </summary>
        public static class Factory
        {
            public static HeatmapColorMap GetDefaultColorMap()
            {
                // A full collection with every palette is built just to take one entry from it.
                var mapCollection = new HeatmapColorMapCollection();
                // This returns the first map added, "Morgenstemning". Because the collection is
                // new on each call, two calls yield different HeatmapColorMap objects, and
                // changing one does not affect the other.
                return mapCollection.Maps[0];
            }

            public static HeatmapColorMapCollection GetCollection()
            {
                // Each caller gets its own collection, so adding to it or replacing its maps
                // leaves other callers' collections unchanged.
                return new HeatmapColorMapCollection();
            }
        }
    }
}

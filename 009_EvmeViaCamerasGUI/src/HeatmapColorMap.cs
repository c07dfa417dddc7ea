using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SciChart.Charting.Visuals.RenderableSeries;

namespace EvmeVia.Cameras.GUI
{
    /// <summary>
    /// A selectable colour map of the camera image: the palette for the image and the palette that
    /// marks saturated pixels
    /// </summary>
    public class HeatmapColorMap : INotifyPropertyChanged
    {
        string name;
        HeatmapColorPalette palette;
        HeatmapColorPalette saturatedPalette;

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
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Name shown in UI and stored in configurations
        /// </summary>
        public string Name
        {
            get => this.name;
            set
            {
                if (string.Equals(this.name, value, StringComparison.Ordinal))
                    return;

                this.name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Palette of the camera image
        /// </summary>
        public HeatmapColorPalette Palette
        {
            get => this.palette;
            set
            {
                if (Equals(this.palette, value))
                    return;

                this.palette = value;
                OnPropertyChanged(nameof(Palette));
            }
        }

        /// <summary>
        /// Palette of the saturated pixels drawn over the image
        /// </summary>
        public HeatmapColorPalette SaturatedPalette
        {
            get => this.saturatedPalette;
            set
            {
                if (Equals(this.saturatedPalette, value))
                    return;

                this.saturatedPalette = value;
                OnPropertyChanged(nameof(SaturatedPalette));
            }
        }
    }
}

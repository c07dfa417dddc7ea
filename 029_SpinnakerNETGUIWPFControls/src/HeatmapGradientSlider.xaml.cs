/*
 * Lets the user pick the two end colors of the heatmap gradient with a pair of sliders, and passes
 * each valid pair to ManagedImageUtilityHeatmap.SetHeatmapColorGradient. The control is its own
 * data context, so its value and string properties are what the XAML binds to, and change events
 * go out through NotifyPropertyChanged. The two ValueChanged handlers keep the lower color
 * strictly below the upper one.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Interaction logic for HeatmapGradientSlider.xaml
    /// </summary>
    public partial class HeatmapGradientSlider : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// These fields are static, so every instance of this control shares one lower and one
        /// upper value, and a set through any instance changes what all of them return.
        /// </summary>
        private static uint _lowerValue;
        private static uint _upperValue;

        public HeatmapGradientSlider()
        {
            InitializeComponent();
            // Makes bindings declared in the XAML resolve against this instance's properties.
            this.DataContext = this;
        }

        public uint LowerValue
        {
            get { return _lowerValue; }
            set
            {
                _lowerValue = value;
                NotifyPropertyChanged("LowerValue");
            }
        }

        public uint UpperValue
        {
            get { return _upperValue; }
            set
            {
                _upperValue = value;
                NotifyPropertyChanged("UpperValue");
            }
        }

        /// <summary>
        /// Maps a color index to its display name, with 1 through 7 running from black to white; 0
        /// or anything above 7 yields "UNKNOWN".
        /// </summary>
        private string StringValue(uint colorEnum)
        {
            switch (colorEnum)
            {
                case 1:
                    return "HEATMAP_BLACK";
                case 2:
                    return "HEATMAP_BLUE";
                case 3:
                    return "HEATMAP_CYAN";
                case 4:
                    return "HEATMAP_GREEN";
                case 5:
                    return "HEATMAP_YELLOW";
                case 6:
                    return "HEATMAP_RED";
                case 7:
                    return "HEATMAP_WHITE";
                default:
                    return "UNKNOWN";
            }
        }

        public string LowerString
        {
            get
            {
                return StringValue(_lowerValue);
            }
        }

        public string UpperString
        {
            get
            {
                return StringValue(_upperValue);
            }
        }

        // Pass new slider values to the heatmap parameters when the slider controls are changed in the GUI.
        private void LowerSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while the XAML is still loading, before both named sliders are
            // assigned, so nothing is done until both exist.
            if (LowerSlider != null && UpperSlider != null)
            {
                if (LowerValue < UpperValue)
                {
                    ManagedImageUtilityHeatmap.SetHeatmapColorGradient((HeatmapColor)LowerValue, (HeatmapColor)UpperValue);
                }
                else
                {
                    // The colors would meet or cross, so the lower slider moves to one below the
                    // upper (an upper of 4 puts it at 3). Setting Value raises this handler again
                    // with the corrected position.
                    LowerSlider.Value = UpperSlider.Value - 1;
                }
            }
        }

        private void UpperSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (LowerSlider != null && UpperSlider != null)
            {
                if (LowerValue < UpperValue)
                {
                    ManagedImageUtilityHeatmap.SetHeatmapColorGradient((HeatmapColor)LowerValue, (HeatmapColor)UpperValue);
                }
                else
                {
                    // This is the mirror case: the upper slider is pushed to one above the lower,
                    // so a lower of 3 puts it at 4.
                    UpperSlider.Value = LowerSlider.Value + 1;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// PropertyChanged is null when no listener is attached, so the check avoids raising the
        /// event on nothing.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

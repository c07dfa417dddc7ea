/*
 * Lets the user set the heatmap's lower and upper range with a pair of sliders, and passes each
 * valid pair to ManagedImageUtilityHeatmap.SetHeatmapRange. The control is its own data context,
 * so its value, text and string properties are what the XAML binds to, with change events raised
 * through NotifyPropertyChanged. The ValueChanged handlers keep the lower value strictly below the
 * upper one. The string properties format the live slider positions as plain percentages, or as
 * angles when the upper label reads "90°".
 */
using System.ComponentModel;
using System;
using System.Windows.Controls;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Interaction logic for HeatmapRangeSlider.xaml
    /// </summary>
    public partial class HeatmapRangeSlider : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Unlike the gradient slider, these fields belong to each instance, so separate range
        /// sliders keep separate values.
        /// </summary>
        private uint _lowerValue;
        private uint _upperValue;
        private string _upperTextValue;
        private string _lowerTextValue;

        public HeatmapRangeSlider()
        {
            InitializeComponent();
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

        private string StringValue(double currentValue)
        {
            // The upper label also acts as a mode switch: only the exact text "90°" selects the
            // angle format.
            if (_upperTextValue == "90°")
            {
                // Maps 0 to 100 percent linearly onto -90 to 90 degrees, rounded to one decimal.
                // For example, 25 gives (0.25 * 180) - 90 = -45, shown as "-45° (25%)".
                return string.Format("{0}° ({1}%)", Math.Round(((currentValue/100) * 180) - 90,1), currentValue);
            }
            // In the plain format a slider at 25 is shown as "25%".
            return string.Format("{0}%", currentValue.ToString());
        }

        public string LowerString
        {
            get
            {
                // Reads the slider's current Value directly, not the LowerValue property.
                return StringValue(LowerSlider.Value);
            }
        }

        public string UpperString
        {
            get
            {
                return StringValue(UpperSlider.Value);
            }
        }

        public string UpperTextValue
        {
            get { return _upperTextValue; }
            set
            {
                _upperTextValue = value;
                NotifyPropertyChanged("UpperTextValue");
            }
        }

        public string LowerTextValue
        {
            get { return _lowerTextValue; }
            set
            {
                _lowerTextValue = value;
                NotifyPropertyChanged("LowerTextValue");
            }
        }

        // Pass new slider values to the heatmap parameters when the slider controls are changed in the GUI.
        private void LowerSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // This guards against ValueChanged firing during XAML loading, before both sliders are
            // assigned.
            if (LowerSlider != null && UpperSlider != null)
            {
                if (LowerValue < UpperValue)
                {
                    ManagedImageUtilityHeatmap.SetHeatmapRange(LowerValue, UpperValue);
                }
                else
                {
                    // The range would be empty or inverted, so the lower slider drops to one below
                    // the upper (60 gives 59). Setting Value raises this handler again.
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
                    ManagedImageUtilityHeatmap.SetHeatmapRange(LowerValue, UpperValue);
                }
                else
                {
                    // The upper slider is pushed to one above the lower, so a lower of 40 puts it
                    // at 41.
                    UpperSlider.Value = LowerSlider.Value + 1;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// PropertyChanged is checked for null first, because it has no subscribers until a binding
        /// or other listener attaches.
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

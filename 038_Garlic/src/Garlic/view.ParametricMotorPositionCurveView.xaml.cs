/*
 * Shows one parametric motor position curve and attaches device and motor identifiers to telemetry
 * events. Telemetry draws on two sources: AllMotorsViewModel for the serial number and model, and
 * DataContext for the optical device, interaction and motor.
 */
namespace Garlic
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;

    using Mint.OpticalSystem;
    using ApplicationInsightsWeaver;

    /// <summary>
    /// Interaction logic for ParametricMotorPositionCurveView.xaml
    /// </summary>
    public partial class ParametricMotorPositionCurveView : UserControl, INotifyPropertyChanged
    {
        #region Events and Notifications

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        [ModifyTelemetry]
        private void ModifyTelemetryData (Microsoft.ApplicationInsights.DataContracts.EventTelemetry data)
        {
            // Properties.Add is used rather than the indexer, so a key already present in data
            // throws instead of being overwritten. Here `this` is never null, so only a missing
            // AllMotorsViewModel yields null.
            data.Properties.Add("SN", this?.AllMotorsViewModel?.SerialNumber);
            data.Properties.Add("Model", this?.AllMotorsViewModel?.DeviceModel);
            // ActualDataContext casts, so a non-null DataContext of another type throws here
            // before any motor keys are added. A null link anywhere in the chain gives a null
            // value.
            data.Properties.Add("OpticalDeviceIndex", ActualDataContext?.ParentInteraction?.ParentOpticalDevice?.Index.ToString());

            // This line adds null when DataContext or its ParentInteraction is unset.
            data.Properties.Add("Interaction", ActualDataContext?.ParentInteraction?.Type);
            // MotorIndex and MotorTitle are added only when DataContext is a
            // ParametricMotorPositionCurve, so the set of keys varies between events.
            if (MotorPositionCurve != null)
            {
                data.Properties.Add("MotorIndex", MotorPositionCurve?.MotorIndex.ToString());
                data.Properties.Add("MotorTitle", MotorPositionCurve?.MotorTitle?.ToString());
            }
        }

        public ParametricMotorPositionCurve ActualDataContext => (ParametricMotorPositionCurve)DataContext;


        #region Properties

        // Using a DependencyProperty as the backing store for AllMotorsViewModel.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty AllMotorsViewModelProperty = DependencyProperty.Register("AllMotorsViewModel", typeof(IAllMotorsViewModel), typeof(ParametricMotorPositionCurveView), new PropertyMetadata(null));

        /// <summary>
        /// WPF bindings and styles set the value through SetValue directly, bypassing this setter,
        /// so PropertyChanged fires only for assignments made in code.
        /// </summary>
        [IgnoreTelemetry]
        public IAllMotorsViewModel AllMotorsViewModel
        {
            get
            {
                return (IAllMotorsViewModel)GetValue(AllMotorsViewModelProperty);

            }
            set
            {
                // Inside a DependencyObject this resolves to the static Object.Equals, which
                // accepts null on either side.
                if (!Equals(AllMotorsViewModel, value))
                {
                    SetValue(AllMotorsViewModelProperty, value);
                    OnPropertyChanged(nameof(AllMotorsViewModel));
                }
            }
        }

        /// <summary>
        /// Unlike ActualDataContext, this uses as, so another DataContext type gives null instead
        /// of throwing.
        /// </summary>
        public ParametricMotorPositionCurve MotorPositionCurve => DataContext as ParametricMotorPositionCurve;

        #endregion

        public ParametricMotorPositionCurveView()
        {
            InitializeComponent();
        }

    }
}

/*
 * Holds the tuning values for a PID controller as one settings object: three gains, limits on the
 * integral and differential corrections, a switch for each term, and thresholds and factors for
 * small-deviation and zero-crossing handling. Each property is a plain get/set over a private
 * field with an initialized default. The setters store any value as given, with no range checks.
 * The PostSharp NotifyPropertyChanged aspect and the INotifyPropertyChanged event let bound views
 * observe the object, and Newtonsoft attributes shape its JSON form.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using PostSharp.Patterns.Model;
namespace EvmeVia.Software.PIDController
{
    /// <summary>
    /// PostSharp adds change notification to the property setters at build time, so the setters can
    /// be written as bare field assignments.
    /// </summary>
    [NotifyPropertyChanged]
    public class PIDControllerSettings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name, so a property setter can call this
        /// with no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Reading the event into a local means the null check and the invoke use the same
            // delegate. When nothing is subscribed, no event is raised.
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private double _pGain = 1.0;
        public double PGain
        {
            get => _pGain;
            set => _pGain = value;
        }

        private double _iGain = 0.1;
        public double IGain
        {
            get => _iGain;
            set => _iGain = value;
        }

        private double _dGain = 0.0;
        public double DGain
        {
            get => _dGain;
            set => _dGain = value;
        }

        /// <summary>
        /// The default of double.MaxValue leaves this limit effectively open until a caller sets a
        /// finite value.
        /// </summary>
        private double _maxAbsoluteIntegralCorrection = double.MaxValue;

        public double MaxAbsoluteIntegralCorrection
        {
            get => _maxAbsoluteIntegralCorrection;
            set => _maxAbsoluteIntegralCorrection = value;
        }

        private double _maxAbsoluteDifferentialCorrection = double.MaxValue;

        public double MaxAbsoluteDifferentialCorrection
        {
            get => _maxAbsoluteDifferentialCorrection;
            set => _maxAbsoluteDifferentialCorrection = value;
        }

        /// <summary>
        /// The seven switches from here down to WeakenProprtionalForSmallDeviations all default to
        /// true.
        /// </summary>
        private bool _isProportionalEnabled = true;

        public bool IsProportionalEnabled
        {
            get => _isProportionalEnabled;
            set => _isProportionalEnabled = value;
        }

        private bool _isIntegralEnabled = true;

        public bool IsIntegralEnabled
        {
            get => _isIntegralEnabled;
            set => _isIntegralEnabled = value;
        }

        private bool _isDifferentialEnabled = true;

        public bool IsDifferentialEnabled
        {
            get => _isDifferentialEnabled;
            set => _isDifferentialEnabled = value;
        }

        private bool _resetIntegralOnZeroCrossing = true;

        public bool ResetIntegralOnZeroCrossing
        {
            get => _resetIntegralOnZeroCrossing;
            set => _resetIntegralOnZeroCrossing = value;
        }

        private bool _enableIntegralOnlyForSmallDeviations = true;

        public bool EnableIntegralOnlyForSmallDeviations
        {
            get => _enableIntegralOnlyForSmallDeviations;
            set => _enableIntegralOnlyForSmallDeviations = value;
        }

        private bool _disableDifferentialForSmallDeviations = true;

        public bool DisableDifferentialForSmallDeviations
        {
            get => _disableDifferentialForSmallDeviations;
            set => _disableDifferentialForSmallDeviations = value;
        }

        private bool _weakenProprtionalForSmallDeviations = true;

        public bool WeakenProprtionalForSmallDeviations
        {
            get => _weakenProprtionalForSmallDeviations;
            set => _weakenProprtionalForSmallDeviations = value;
        }

        /// <summary>
        /// Thresholds and the divider below are stored as given, so zero or negative values are not
        /// rejected here.
        /// </summary>
        private double _proportionalSmallDeviations = 0.1;

        public double ProportionalSmallDeviations
        {
            get => _proportionalSmallDeviations;
            set => _proportionalSmallDeviations = value;
        }

        private double _proportionalWeakiningDivider = 5;

        public double ProportionalWeakiningDivider
        {
            get => _proportionalWeakiningDivider;
            set => _proportionalWeakiningDivider = value;
        }

        private double _differentialSmallDeviations = 0.1;

        public double DifferentialSmallDeviations
        {
            get => _differentialSmallDeviations;
            set => _differentialSmallDeviations = value;
        }

        /// <summary>
        /// This field has no initializer, so it starts at 0.0, while the other thresholds start at
        /// 0.1 or 1.
        /// </summary>
        private double _zeroCrossingDetectionTreshold;

        public double ZeroCrossingDetectionTreshold
        {
            get => _zeroCrossingDetectionTreshold;
            set => _zeroCrossingDetectionTreshold = value;
        }

        private double _integralSmallDeviationMax = 1;

        public double IntegralSmallDeviationMax
        {
            get => _integralSmallDeviationMax;
            set => _integralSmallDeviationMax = value;
        }

        /// <summary>
        /// Obsolete makes the compiler warn at each use. JsonIgnore keeps Newtonsoft from writing
        /// or reading this property, so it never appears in serialized settings.
        /// </summary>
        private bool _assumeEquidistantSpacing = false;
        [Obsolete("ONLY FOR COMPATIBILITY, DOES NOT DO ANYTHING"),JsonIgnore]
        public bool AssumeEquidistantSpacing
        {
            get => _assumeEquidistantSpacing;
            set => _assumeEquidistantSpacing = value;
        }
    }
}

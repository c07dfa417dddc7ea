using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Mint.Abstractions.Generic;
using Newtonsoft.Json;
using Utils;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// One conversion stage of an optical device. Type names one part per device, this device's
    /// own part first. InputPoints map the stage's input wavelength (Input) to its output
    /// wavelength (Output); the motor curves give positions over the output wavelength.
    /// </summary>
    [DataContract]
    public class Interaction : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Interaction()
        {
            InputPoints.CollectionChanged += (s, e) => OnPropertyChanged(nameof(OutputRange));
            InputPoints.ItemPropertyChanged += (s, e) => OnPropertyChanged(nameof(OutputRange));
            MotorPositionCurves.CollectionChanged += AdoptCurves;
            ParametricMotorPositionCurves.CollectionChanged += AdoptCurves;
            OtherDevicesOutputCurves.CollectionChanged += AdoptCurves;
            ExplicitOutputRange = new DoubleRange(double.NegativeInfinity, double.PositiveInfinity);
        }

        private void AdoptCurves(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (CalibrationPositionCurveBase<CurvePoint> curve in e.NewItems.OfType<CalibrationPositionCurveBase<CurvePoint>>())
                {
                    curve.ParentInteraction = this;
                }
            }
            OnPropertyChanged(nameof(CanMeasureBackground));
        }

        [DataMember]
        public string Type
        {
            get => _type;
            set
            {
                if (string.Equals(_type, value, StringComparison.Ordinal)) return;
                _type = value;
                OnPropertyChanged();
            }
        }
        private string _type = InteractionSH.Non;

        [DataMember]
        public string Description
        {
            get => _description;
            set
            {
                if (string.Equals(_description, value, StringComparison.Ordinal)) return;
                _description = value;
                OnPropertyChanged();
            }
        }
        private string _description = "";

        /// <summary>
        /// Used by other calculations only (offsets, presets); not offered as an output to set.
        /// </summary>
        [DataMember]
        public bool IsForIndirectUseOnly
        {
            get => _isForIndirectUseOnly;
            set
            {
                if (_isForIndirectUseOnly == value) return;
                _isForIndirectUseOnly = value;
                OnPropertyChanged();
            }
        }
        private bool _isForIndirectUseOnly;

        [DataMember]
        public FullyObservableCollection<CurvePoint> InputPoints { get; private set; } = new FullyObservableCollection<CurvePoint>();

        /// <summary>
        /// Limits the output range given by the input points; unlimited by default.
        /// </summary>
        [DataMember]
        public DoubleRange ExplicitOutputRange
        {
            get => _explicitOutputRange;
            set
            {
                if (ReferenceEquals(_explicitOutputRange, value)) return;
                if (_explicitOutputRange != null)
                {
                    _explicitOutputRange.PropertyChanged -= ExplicitOutputRangeChanged;
                }
                _explicitOutputRange = value;
                if (_explicitOutputRange != null)
                {
                    _explicitOutputRange.PropertyChanged += ExplicitOutputRangeChanged;
                }
                OnPropertyChanged();
                OnPropertyChanged(nameof(OutputRange));
            }
        }
        private DoubleRange _explicitOutputRange;

        private void ExplicitOutputRangeChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(OutputRange));
        }

        /// <summary>
        /// The span of the input points' outputs within ExplicitOutputRange; empty without input
        /// points.
        /// </summary>
        [JsonIgnore]
        public DoubleRange OutputRange
        {
            get
            {
                if (InputPoints.Count == 0)
                {
                    return DoubleRange.EmptyRange;
                }
                var span = new DoubleRange(InputPoints.Min(d => d.Output), InputPoints.Max(d => d.Output));
                return ExplicitOutputRange == null ? span : span.FindIntersection(ExplicitOutputRange);
            }
        }

        [DataMember]
        public FullyObservableCollection<MotorPositionCurve> MotorPositionCurves { get; private set; } = new FullyObservableCollection<MotorPositionCurve>();

        [DataMember]
        public FullyObservableCollection<ParametricMotorPositionCurve> ParametricMotorPositionCurves { get; private set; } = new FullyObservableCollection<ParametricMotorPositionCurve>();

        [DataMember]
        public FullyObservableCollection<DeviceOutputCurve> OtherDevicesOutputCurves { get; private set; } = new FullyObservableCollection<DeviceOutputCurve>();

        /// <summary>
        /// True when a motor curve has a background offset to apply.
        /// </summary>
        [JsonIgnore]
        public bool CanMeasureBackground => MotorPositionCurves.Concat(ParametricMotorPositionCurves).Any(d => d.BackgroundOffset != 0);

        /// <summary>
        /// The device holding this interaction; set when the interaction is added to it.
        /// </summary>
        [JsonIgnore]
        public OpticalDevice ParentOpticalDevice
        {
            get => _parentOpticalDevice;
            set
            {
                if (ReferenceEquals(_parentOpticalDevice, value)) return;
                _parentOpticalDevice = value;
                OnPropertyChanged();
            }
        }
        private OpticalDevice _parentOpticalDevice;

        /// <summary>
        /// 1 / |1/a - 1/b|: the wavelength of the difference frequency of two wavelengths.
        /// </summary>
        public static double CalculateDiffFreq(double firstWavelength, double secondWavelength)
        {
            return 1.0 / Math.Abs(1.0 / firstWavelength - 1.0 / secondWavelength);
        }

        private static double CalculateSumFreq(double firstWavelength, double secondWavelength)
        {
            return 1.0 / (1.0 / firstWavelength + 1.0 / secondWavelength);
        }

        /// <summary>
        /// The output wavelength a stage of the given kind makes from its input wavelength and the
        /// pump wavelength.
        /// </summary>
        public static double GetDefaultOutputWavelength(double pumpWavelength, double inputWavelength, InteractionTypeEnum relationship)
        {
            switch (relationship)
            {
                case InteractionTypeEnum.NON:
                case InteractionTypeEnum.SIG:
                case InteractionTypeEnum.ArbitraryOut:
                    return inputWavelength;
                case InteractionTypeEnum.IDL:
                case InteractionTypeEnum.DFP:
                    return CalculateDiffFreq(pumpWavelength, inputWavelength);
                case InteractionTypeEnum.SH:
                    return inputWavelength / 2.0;
                case InteractionTypeEnum.TH:
                    return inputWavelength / 3.0;
                case InteractionTypeEnum.SF:
                    return CalculateSumFreq(pumpWavelength, inputWavelength);
                case InteractionTypeEnum.DFG:
                    // Difference frequency of the input (signal) and its idler.
                    return CalculateDiffFreq(inputWavelength, CalculateDiffFreq(pumpWavelength, inputWavelength));
                default:
                    throw new ArgumentException(relationship + " is not supported");
            }
        }

        /// <summary>
        /// The input wavelength a stage of the given kind needs for an output wavelength; the
        /// inverse of <see cref="GetDefaultOutputWavelength"/>.
        /// </summary>
        public static double GetDefaultIntputWavelength(double pumpWavelength, double outputWavelength, InteractionTypeEnum relationship)
        {
            switch (relationship)
            {
                case InteractionTypeEnum.NON:
                case InteractionTypeEnum.SIG:
                case InteractionTypeEnum.ArbitraryOut:
                    return outputWavelength;
                case InteractionTypeEnum.IDL:
                case InteractionTypeEnum.DFP:
                    return CalculateDiffFreq(pumpWavelength, outputWavelength);
                case InteractionTypeEnum.SH:
                    return outputWavelength * 2.0;
                case InteractionTypeEnum.TH:
                    return outputWavelength * 3.0;
                case InteractionTypeEnum.SF:
                    return CalculateDiffFreq(outputWavelength, pumpWavelength);
                case InteractionTypeEnum.DFG:
                    return 2.0 / (1.0 / outputWavelength + 1.0 / pumpWavelength);
                default:
                    throw new ArgumentException(relationship + " is not supported");
            }
        }
    }
}

/*
 * Holds the wavelength setter's serializable settings, with defaults used when a value is absent:
 * the retry count, output shutter presence and index, beam stabilization parameters, motor
 * indices, GDD fast-tune threshold and any extra shutters.
 */
using LightComposer.Configuration;
using PropertyChanged;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace LightComposer.Setters.OutputSetter
{
    public class WavelengthSetterConfiguration : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember]
        public int TriesToSetWavelength { get; set; } = 1;

        [DataMember]
        public int OutputShutterIndex { get; set; } = 1;

        /// <summary>
        /// When false, SetOutput neither records nor restores the pulse-picker divider, and the
        /// output shutter is not restored after a successful try.
        /// </summary>
        [DataMember]
        public bool HasOutputShutter { get; set; }

        [DataMember]
        public OutputBeamStabilizationParameters OutputBeamStabilization { get; set; } = new OutputBeamStabilizationParameters();

        [DataMember]
        public int GDDMotorIndex { get; set; } = 7;

        [DataMember]
        public int FastTuneGDDThreshold { get; set; } = 100;

        [DataMember]
        public List<int> AdditionalShutters { get; set; } = new List<int>();

        [DataMember]
        public int? SamplingFractionMotorIndex { get; set; }

        [DataMember]
        public int? OutputPowerMotorIndex { get; set; }

        [DataMember]
        public bool SkipInitialWavelengthSet { get; set; }
    }
}

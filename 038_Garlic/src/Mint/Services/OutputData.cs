using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// The output the device gives now: wavelength and interaction, the wavelength leaving each
    /// optical device, and the preset it was set from, if any.
    /// </summary>
    [DataContract]
    public class OutputData
    {
        /// <summary>
        /// A new output with no wavelength and no interaction.
        /// </summary>
        public static OutputData Undefined => new OutputData();

        [DataMember]
        public double Wavelength { get; set; } = double.NaN;

        [DataMember]
        public string Interaction { get; set; } = "";

        /// <summary>
        /// Wavelength leaving each optical device, by device index.
        /// </summary>
        [DataMember]
        public Dictionary<int, double> OpticalDeviceOutputs { get; set; } = new Dictionary<int, double>();

        [DataMember]
        public double SignalWavelength { get; set; } = double.NaN;

        [DataMember]
        public double IdlerWavelength { get; set; } = double.NaN;

        [DataMember]
        public bool IsPreset { get; set; }

        [DataMember]
        public string PresetGuid { get; set; } = "";

        public bool IsUndefined => double.IsNaN(Wavelength) || string.IsNullOrWhiteSpace(Interaction);
    }
}

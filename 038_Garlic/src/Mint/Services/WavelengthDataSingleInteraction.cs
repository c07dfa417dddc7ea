/*
 * Pairs one wavelength with the interaction meant to produce it. KnownType lets the data contract
 * serializers accept a PresetData where this type is declared.
 */
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// A wavelength to set with one interaction.
    /// </summary>
    [DataContract]
    [KnownType(typeof(PresetData))]
    public class WavelengthDataSingleInteraction
    {
        public WavelengthDataSingleInteraction()
        {
        }

        public WavelengthDataSingleInteraction(double wavelength, string interaction)
        {
            Wavelength = wavelength;
            Interaction = interaction;
        }

        [DataMember]
        public double Wavelength { get; set; }

        /// <summary>
        /// Starts empty rather than null for objects built in code, but a deserialized object
        /// missing it gets null.
        /// </summary>
        [DataMember]
        public string Interaction { get; set; } = "";
    }
}

namespace LightComposer.Setters.OutputSetter.Models
{
    /// <summary>
    /// What a setting asks for. A NaN wavelength keeps the current one; GDDLogic says how the GDD
    /// is chosen, and None leaves the compressor alone.
    /// </summary>
    public class SetOutputInputs
    {
        public enum GddSetLogic
        {
            None,
            SuppliedValue,
            MinimalValue,
            MaximalValue,
            ValueWithFallbackToNearest
        }

        public double Wavelength { get; set; } = double.NaN;

        /// <summary>
        /// In fs²; used by SuppliedValue and ValueWithFallbackToNearest.
        /// </summary>
        public double GDD { get; set; } = double.NaN;

        public GddSetLogic GDDLogic { get; set; } = GddSetLogic.None;

        /// <summary>
        /// Moves only the compressor: shutters, beam steering and pulse picker are left as they are.
        /// </summary>
        public bool FastTuneGDD { get; set; }

        public string SpecificInteraction { get; set; } = string.Empty;

        public string SpecificGDDOffset { get; set; } = string.Empty;

        public bool SetWavelength => !double.IsNaN(Wavelength);

        public bool SetGDD => GDDLogic != GddSetLogic.None;

        public bool UseSpecificInteraction => !string.IsNullOrWhiteSpace(SpecificInteraction);

        public bool UseSpecificGDDOffset => !string.IsNullOrWhiteSpace(SpecificGDDOffset);
    }
}

using Mint.Services;

namespace LightComposer.Setters.OutputSetter.Models
{
    /// <summary>
    /// The worked-out output of a setting and how it ended. Fail may be called more than once; the
    /// reasons are joined.
    /// </summary>
    public class SetOutputResult
    {
        public bool Failed { get; set; }

        public bool IsSuccess => !Failed;

        public string FailReason { get; set; } = string.Empty;

        public string InteractionToUse { get; set; } = string.Empty;

        public double Wavelength { get; set; } = double.NaN;

        /// <summary>
        /// In fs².
        /// </summary>
        public double GDD { get; set; } = double.NaN;

        public bool WillSetWavelength { get; set; }

        public bool WillSetGDD { get; set; }

        /// <summary>
        /// Compressor motor positions and messages for the GDD.
        /// </summary>
        public WavelengthCalculationResult GDDPosition { get; set; } = new WavelengthCalculationResult();

        public void Fail(string reason)
        {
            Failed = true;
            FailReason = string.IsNullOrEmpty(FailReason) ? reason : FailReason + "; " + reason;
        }
    }
}

using System.Runtime.Serialization;
using Mint.Services;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// The full state of the optical output: the output itself and the calculation it was set
    /// with (motor positions and messages).
    /// </summary>
    [DataContract]
    public class OpticalSystemData
    {
        [DataMember]
        public OutputData Output { get; set; } = OutputData.Undefined;

        [DataMember]
        public WavelengthCalculationResult CalculationResult { get; set; } = new WavelengthCalculationResult();
    }
}

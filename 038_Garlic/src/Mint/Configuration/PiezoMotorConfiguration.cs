using System.Runtime.Serialization;

namespace Mint.Configuration
{
    /// <summary>
    /// A piezo motor, driven either by direct voltage or by slip-stick steps.
    /// </summary>
    [DataContract]
    public class PiezoMotorConfiguration : MotorConfiguration
    {
        private PiezoMotorTypeEnum piezoType;

        public PiezoMotorConfiguration()
        {
            HardwareType = MotorsHardwareType.Piezo_V0;
        }

        [DataMember]
        public PiezoMotorTypeEnum PiezoType { get => piezoType; set => SetField(ref piezoType, value); }
    }
}

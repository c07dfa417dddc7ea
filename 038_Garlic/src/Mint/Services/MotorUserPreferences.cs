/*
 * Holds display settings for the motor found by MotorIndex. By default the slider steps by 250,
 * the display is ShowMotorAsEnum.DecideYourself, and units are preferred over super units.
 */
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// One motor's display preferences, found by MotorIndex.
    /// </summary>
    [DataContract]
    public class MotorUserPreferences
    {
        [DataMember]
        public int MotorIndex { get; set; }

        [DataMember]
        public double SliderStepSize { get; set; } = 250;

        [DataMember]
        public ShowMotorAsEnum ShowMotorAs { get; set; } = ShowMotorAsEnum.DecideYourself;

        [DataMember]
        public bool PreferSuperUnitsOverUnits { get; set; }
    }
}

using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// The device's defaults for the preferences a user has not set yet.
    /// </summary>
    [DataContract]
    public class DefaultUserPreferencesData
    {
        [DataMember]
        public List<MotorUserPreferences> MotorsPreferences { get; set; } = new List<MotorUserPreferences>();
    }
}

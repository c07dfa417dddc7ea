/*
 * Bundles one device's user preferences under its serial number, which reads "N/A" until it is
 * set.
 */
using System.Collections.Generic;

namespace Garlic
{
    public class PerDeviceUserPreferences
    {
        public string SerialNumber { get; set; } = "N/A";
        /// <summary>
        /// Written as the enum name, not its number.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public WavelengthUnits WavelengthUnits { get; set; }
        /// <summary>
        /// A public field, not a property. Newtonsoft.Json serializes public fields by default too.
        /// </summary>
        public List<Mint.Services.MotorUserPreferences> MotorsPreferences = new List<Mint.Services.MotorUserPreferences>();
        public OutputControlPreferences OutputControlPreferences { get; set; } = new OutputControlPreferences();

        public string DeviceColor { get; set; } = "Cobalt";
    }
}

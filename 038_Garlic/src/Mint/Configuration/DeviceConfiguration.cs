/*
 * Defines the fixed list of OPA device model names and the settings classes for each kind of log.
 * Each log settings class derives from LogConfigBase, which holds the logging period in
 * milliseconds, a root directory and a nullable enable flag.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;


namespace Mint.Configuration
{
    public static class OPADeviceModels
    {
        /// <summary>
        /// A new list is built on every get, so changes a caller makes to it never show in later
        /// reads.
        /// </summary>
        public static List<string> Models
        {
            get
            {
                return new List<string>() {"Topas-Prime", "HE-Topas", "Opera-Solo", "Topas-Twins", "Topas-HR",
                "Topas-White", "SHBC-Topas-400", "Orpheus", "Orpheus-F", "Opera-F", "Orpheus-HP", "Orpheus-ONE",
                "Orpheus-Twins", "Orpheus-N-2H", "Orpheus-N-3H", "Custom"};
            }
        }
    }
       


    public class LogConfigBase
    {
        public int Log1DEveryMs { get; set; }

        /// <summary>
        /// Newtonsoft.Json skips this property, so its value must be set in code rather than read
        /// from the JSON.
        /// </summary>
        [JsonIgnore]
        public string RootDirectory { get; set; } = "";

        /// <summary>
        /// Nullable, so null stays distinct from an explicit false.
        /// </summary>
        public bool? IsEnabled { get; set; } 
    }

    public class PeripheralsLogConfig :LogConfigBase
    {
    }


    public class MotorsPositionLogConfig : LogConfigBase
    {
        public bool LogSteps { get; set; } = true;
        public bool LogUnits { get; set; } = true;
        public bool LogSuperUnits { get; set; } = true;      
        
    }

    public class PowerFeedbacksLogsConfig : LogConfigBase 
    { 
    }

    public class AmbientLogsConfig : LogConfigBase
    {
    }

    public class PowerMetersLogsConfig : LogConfigBase
    {
        [Description("Will log PowerMeters values even if they don't satisfy valid conditions")]
        public bool LogInvalidToo { get; set; }
     }
   
}

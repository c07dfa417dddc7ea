/*
 * Describes shutter behaviour as DataContract settings. Global switches control the laser output
 * shutter and whether OPA shutters close while the wavelength changes, and a list holds one entry
 * per physical shutter. Only members marked DataMember take part in DataContract serialization,
 * and the Description attributes attach explanatory text to settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Mint.Configuration
{
    [DataContract()]
    public class ShutterControlConfiguration
    {
        [DataMember()]
        [Description("Closes laser output shutter temporarily on wavelength change")]
        public bool UseLaserOutputControl {get;set;}       

        [DataMember()]
        [Description("Synchronizes laser shutter state with OPA shutter state")]
        public bool SyncLaserOutputControl {get;set;}

        [DataMember()]
        [Description("Closes all OPA shutters temporarily when the wavelength is being changed")]
        public bool AlwaysCloseShutterOnWavelengthChange { get; set; }

        [DataMember()]
        [Description("Can link several shutters together. Primarily implemented in twin shutters systems.")]
        public List<string> LinkedDevices { get; set; } = new List<string>(); 

        /// <summary>
        /// Starts as an empty list, so a new configuration has no shutters until entries are added.
        /// </summary>
        [DataMember()]
        [Description("List of available shutters")]
        public List<SinglePhysicalShutterConfiguration> Shutters { get; set; } = new List<SinglePhysicalShutterConfiguration>();
            
    }

    /// <summary>
    /// Settings for one physical shutter. A new entry is visible, has no position sensor and is not
    /// linked to the main shutter, and it closes in forbidden ranges, on pump mismatch and while a
    /// wavelength is set.
    /// </summary>
    [DataContract()]
    public class SinglePhysicalShutterConfiguration
    {
        [DataMember()]
        public string Name { get; set; } = "";

        [DataMember()]
        public int Index { get; set; } 

        /// <summary>
        /// Set to 50 for a newly constructed entry.
        /// </summary>
        [DataMember()]
        public double HoldingPower { get; set; } = 50;

        [DataMember()]
        public bool CloseOnForbiddenRanges { get; set; } = true;
        
        [DataMember()]
        public bool CloseOnPumpMismatch { get; set; } = true;

        [DataMember()]
        public bool CloseOnWavelengthSetting { get; set; } = true;

        [DataMember()]
        public bool IsHidden { get; set; } = false;

        [DataMember()]
        public bool HasPositionSensor { get; set; } = false;

        [DataMember()]
        public bool LinkWithMainShutter { get; set; } = false;

        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        [DataMember()]
        public List<int> CloseOnForbiddenRangesFilter {get;set; } = new List<int>();
    }

}

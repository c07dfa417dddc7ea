/*
 * Groups output-control settings as plain mutable properties, each with a default, so an object
 * built with new already holds usable values and every list starts empty rather than null.
 */
using Mint.OpticalSystem;
using System.Collections.Generic;

namespace Garlic
{
    public class OutputControlPreferences
    {
        public double WavelengthStepSize { get; set; } = 20;

        public List<InteractionGroup> InteractionGroups { get; set; } = new List<InteractionGroup>();

        public List<InteractionPriority> Priorities { get; set; } = new List<InteractionPriority>();

        public List<string> PreferedInteractions { get; set; } = new List<string>();

        /// <summary>
        /// Kept separate from PreferedInteractions. Nothing in this class limits how many entries
        /// that list holds.
        /// </summary>
        public bool AllowUserToSelectMultiplePreferedInteractions { get; set; } = false;

        public bool SuppressNonCriticalMessages { get; set; } = false;

        public bool ShowLaserControl { get; set; } = false;

        /// <summary>
        /// Defaults to true, as does ShowLaserStatusIndicator, while the other flags default to
        /// false.
        /// </summary>
        public bool ClearWavelengthEntryFieldOnMobile { get; set; } = true;

        public double LaserAdjustmentModeTransmittance { get; set; } = 15;

        public int AlignmentModePPValue { get; set; } = 100;

        public List<PPDividerEntry> LaserControlPPDividers { get; set; } = new List<PPDividerEntry>();

        public bool ShowLaserStatusIndicator { get; set; } = true;
    }
}

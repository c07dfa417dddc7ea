/*
 * Makes an editable copy of a general preset that supports property-change notification, built
 * field by field from an existing preset.
 */
using BasicLaserInterface;
using System.ComponentModel;

namespace Garlic
{
    public class PresetEntry : GeneralPreset, INotifyPropertyChanged
    {
        public PresetEntry()
        {

        }

        /// <summary>
        /// Copies eight values from the given preset one by one.
        /// </summary>
        public PresetEntry(GeneralPreset preset)
        {
			Name = preset.Name;
			Power = preset.Power;
			PPDivider = preset.PPDivider;
			PulseEnergyMicroJoules = preset.PulseEnergyMicroJoules;
			RepetitionRate = preset.RepetitionRate;
			PresetIndex = preset.PresetIndex;
			AttenuatorPercentage = preset.AttenuatorPercentage;
			IsCurrentlyActive = preset.IsCurrentlyActive;
        }

		/// <summary>
		/// The text form is the entry's JSON serialization.
		/// </summary>
		public override string ToString() => Newtonsoft.Json.JsonConvert.SerializeObject(this);

	}
}

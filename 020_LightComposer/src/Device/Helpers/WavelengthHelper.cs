/*
 * Sets a wavelength range to the output range of the interaction named in the channel's general
 * settings. The interaction is matched, ignoring case, among the output control view model's
 * possible interactions.
 */
using System;
using System.Linq;
using Garlic;
using LightComposer.OutputControl.ChannelSettings;
using Mint.Abstractions.Generic;

namespace LightComposer.Device.Helpers
{
    public static class WavelengthHelper
    {
        public static DoubleRange UpdateWavelengthRange(LeanLocator topas,
            ChannelSettings channelSettings, DoubleRange wavelengthRange)
        {
            if (!(topas.OutputControlViewModel is OutputControlViewModel controlViewModel))
            {
                // When the view model is not an OutputControlViewModel, or when no interaction
                // matches, the range is returned as passed in.
                return wavelengthRange;
            }

            var interaction = controlViewModel.PossibleInteractions.FirstOrDefault(
                x => x.Type.Equals(channelSettings.GeneralSettings.Interaction, StringComparison.InvariantCultureIgnoreCase));
            if (interaction == null)
            {
                return wavelengthRange;
            }

            wavelengthRange.From = interaction.OutputRange.From;
            wavelengthRange.To = interaction.OutputRange.To;

            return wavelengthRange;
        }
    }
}

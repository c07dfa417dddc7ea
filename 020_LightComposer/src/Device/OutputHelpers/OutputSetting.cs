/*
 * Builds the output request for a new wavelength, deciding how group delay dispersion (GDD) is
 * set. A preset calibration curve is tried first, when enabled. If it yields no value, the user's
 * fallback preference picks a GDD logic, sometimes with a target value. The result is either a
 * supplied value or a logic for the setter to resolve.
 */
using Garlic;
using System;
using static LightComposer.Setters.WavelengthSetter.Models.SetOutputInputs;
using EvoOPA.Setters.WavelengthSetter;
using LightComposer.Setters.WavelengthSetter.Models;
using LightComposer.Setters.WavelengthSetter;
using LightComposer.Preferences;
using LightComposer.Setters.WavelengthSetter.Helpers;

namespace LightComposer.Device.OutputHelpers
{
	public static class OutputSetting
	{
		public static SetOutputInputs GetOutputSettingsForNewWavelength(
			double wavelength, 
			UserPreferences userPreferences, 
			CompressorCalculator compressorCalculator, 
			WavelengthSetter wavelengthSetter, 
			double lastOkGDD)
		{
			var setOutputInputs = new SetOutputInputs {Wavelength = wavelength};
            // NaN marks that no curve value was computed, and it selects the fallback branch
            // further down.
            double calculatedGds = double.NaN;

            if (userPreferences.UseGDDPresetCalibrationCurve)
            {
                // The interaction is determined from a fresh request carrying only the wavelength.
                // If no interaction is found, the curve is skipped and the preference stays
                // unchanged.
                var interactionType =
                    InteractionHelper.DetermineInteractionToUse(new SetOutputInputs { Wavelength = wavelength },
                        wavelengthSetter.Topas);

                if (!string.IsNullOrWhiteSpace(interactionType))
                {
                    if (string.IsNullOrWhiteSpace(userPreferences.ActiveGDDPresetCalibrationCurve))
                    {
                        // An enabled curve with no active curve name switches the preference off
                        // on the shared preferences object, so later calls skip the curve
                        // entirely.
                        userPreferences.UseGDDPresetCalibrationCurve = false;
                    }
                    else
                    {
                        calculatedGds = compressorCalculator.CalculateGDDPreset(interactionType, wavelength,
                            userPreferences.ActiveGDDPresetCalibrationCurve);
                    }
                }
            }

            // This branch is reached when the curve is disabled, has no interaction or curve name,
            // or the calculator itself returned NaN.
            if (double.IsNaN(calculatedGds))
            {
                switch (userPreferences.NewWavelengthGDDLogic)
                {
                    // The Minimal and Maximum cases set only the logic, leaving GDD at its
                    // default.
                    case NewWavelengthGddLogic.Minimal:
                        setOutputInputs.GDDLogic = GddSetLogic.MinimalValue;
                        break;
                    case NewWavelengthGddLogic.ZeroOrNearest:
                        setOutputInputs.GDDLogic = GddSetLogic.ValueWithFallbackToNearest;
                        setOutputInputs.GDD = 0;
                        break;
                    case NewWavelengthGddLogic.PreviousOrNearest:
                        // With no previous good value, the request falls back to the minimal
                        // logic. For example, a lastOkGDD of 1500 gives ValueWithFallbackToNearest
                        // with GDD 1500, while NaN gives MinimalValue.
                        if (double.IsNaN(lastOkGDD))
                        {
                            setOutputInputs.GDDLogic = GddSetLogic.MinimalValue;
                        }
                        else
                        {
                            setOutputInputs.GDDLogic = GddSetLogic.ValueWithFallbackToNearest;
                            setOutputInputs.GDD = lastOkGDD;
                        }

                        break;
                    case NewWavelengthGddLogic.Maximum:
                        setOutputInputs.GDDLogic = GddSetLogic.MaximalValue;
                        break;
                    default:
                        // An enum value with no matching case throws, so a newly added option must
                        // get a case here.
                        throw new NotImplementedException(userPreferences.NewWavelengthGDDLogic.ToString());
                }
            }
            else
            {
				// A curve value is sent as an exact supplied value, with no fallback logic.
				setOutputInputs.GDDLogic = GddSetLogic.SuppliedValue;
				setOutputInputs.GDD = calculatedGds;
			}

            return setOutputInputs;
		}

	}
}

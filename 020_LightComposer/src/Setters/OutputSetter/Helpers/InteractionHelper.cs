/*
 * Picks one interaction type for setting an output at a given wavelength, returning an empty
 * string when no choice can be made. The candidates come from the inputs or the output control
 * view model. The wavelength control service then filters them. The highest-priority group wins,
 * with the currently active interaction preferred inside that group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garlic;
using LightComposer.Setters.OutputSetter.Models;
using Mint.OpticalSystem;
using Mint.Services;

namespace LightComposer.Setters.OutputSetter.Helpers {
	public static class InteractionHelper {
		public static string DetermineInteractionToUse(SetOutputInputs input, Garlic.Locator topas) {
			if (!(topas.OutputControlViewModel is Garlic.OutputControlViewModel outputControlViewModel)) {
				return string.Empty;
			}
			var selectedInteractions = GetInteractionTypesToUse(input, outputControlViewModel);
			if (topas.ServicesProvider.WavelengthControlService == null) {
				return string.Empty;
			}
			var result = topas.ServicesProvider.WavelengthControlService.CheckIfCanSetOutputs(selectedInteractions
				.Select(d => new WavelengthDataSingleInteraction {
					Interaction = d,
					Wavelength = input.Wavelength
				}).ToList());
			// Keeps only candidates the service reports as settable and not indirect-only; each
			// gets its priority from PossibleInteractions, or 0 if it isn't listed there.
			var priorities = new List<InteractionPriority>();
			foreach (var item in selectedInteractions) {
				var resultItem = result.FirstOrDefault(d => d.Interaction == item);
				if (resultItem != null && resultItem.IsSuccess && !resultItem.IsForIndirectUseOnly) {
					priorities.Add(new InteractionPriority {
						Priority = outputControlViewModel.PossibleInteractions.FirstOrDefault(d => d.Type == item)?.Priority ?? 0,
						Type = item
					});
				}
			}

			// Example: A and B at priority 2 and C at priority 1 give the group {A, B}; C is
			// dropped even if it is the active interaction.
			var first = priorities.GroupBy(d => d.Priority)
				.OrderByDescending(d => d.Key)
				.FirstOrDefault();
			if (first == null || !first.Any()) {
				return string.Empty;
			}

			var selected = first.FirstOrDefault(d => d.Type == topas.OutputControlViewModel.OpticalOutput.Interaction);
			if (selected != null) {
				return selected.Type;
			}

			// With no active match, the lowest device index wins, and name order breaks ties.
			return first
				.OrderBy(d => InteractionSH.CalculateDeviceIndex(d.Type))
				.ThenBy(d => d.Type)
				.First().Type;
		}

		private static List<string> GetInteractionTypesToUse(SetOutputInputs input, Garlic.OutputControlViewModel outputControlViewModel) {
			if (input.UseSpecificInteraction) {
				return new List<string> {
					input.SpecificInteraction
				};
			}

			// With UseAnyInteraction, every possible interaction except the indirect-only ones is
			// a candidate; otherwise the user's selected priority list is used.
			return (outputControlViewModel.UseAnyInteraction ? outputControlViewModel.PossibleInteractions
					.Where(d => !d.IsForIndirectUseOnly).ToList().ToInteractionPriority() : outputControlViewModel.SelectedInteractionsPriorities)
				.Select(d => d.Type).ToList();
		}
	}
}

/*
 * Maps dash-separated interaction strings to the form each device uses. ShrinkForSpecificDevice
 * keeps the last deviceIndex + 1 segments, and CalculateDeviceIndex strips leading NON- markers
 * and counts the remaining dashes.
 */
using System;


namespace WinTopas3Curves
{
	public class InteractionStringHelper
	{
		public static string ShrinkForSpecificDevice(string originalInteraction, int deviceIndex)
		{
			// converts for example B3-W to W for deviceIndex = 0, and to B3-W for deviceIndex = 1

			string[] split = originalInteraction.Split('-');

			// Example: "W" with deviceIndex 1 gives start = 1 − 1 − 1 = −1, so one NON- is
			// prefixed and the result is "NON-W".
			int start = split.Length - deviceIndex - 1;

			if (start < 0)
			{
				string nonInitial = "";
				for (int i = split.Length; i <= deviceIndex; i++)
					nonInitial += "NON-";

				return nonInitial + originalInteraction;
			}

			string result = split[start];

			for (int i = split.Length-deviceIndex; i < split.Length; i++)
			{
				result = result + "-" + split[i];
			}

			return result;
		}

		public static int CalculateDeviceIndex(string interaction)
		{
			while (interaction.IndexOf("NON-") == 0)
				interaction = interaction.Substring(4);

			return interaction.Split('-').Length - 1;
		}
	}
}

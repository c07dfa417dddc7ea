/*
 * Loads, saves and converts beam-stabilization data. It persists stabilizer settings to a JSON
 * file, turns mirror coordinate pairs into position lists, and copies live beam readings into
 * forwarded position records. The methods share no state; each works only on the objects passed
 * in.
 */
using BeamMirrorPositioner;
using BeamPositioning.Models;
using BeamPositioning.Models.Extensions;
using LightComposer.Configuration;
using LightComposer.ExternalServices;
using Newtonsoft.Json;
using QuadrantsBeamPositioning.Beam;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LightComposer.Device.BeamHelpers;

public static class BeamServices
{
	/// <summary>
	/// On first run, when the file is missing, the stabilizer's current settings are written out as
	/// indented JSON. Every later call finds that file and applies it instead, so edits made to the
	/// file take effect at the next setup.
	/// </summary>
	public static void AfterBeamStabilizationSetup(string settingsFile, DualBeamViewModel outputBeamStabilizer)
	{
		if (System.IO.File.Exists(settingsFile))
		{
			var loadedSettings = JsonConvert.DeserializeObject<StabilizationSystemSettings>(File.ReadAllText(settingsFile));
			outputBeamStabilizer.ApplySettings(loadedSettings);
		}
		else
		{
			var settings = outputBeamStabilizer.GetSettings();
			File.WriteAllText(settingsFile, JsonConvert.SerializeObject(settings, Formatting.Indented));
		}
	}

	/// <summary>
	/// The first mirror is always included and the second only when HasSecondMirror is set, so the
	/// list holds one or two entries in mirror order.
	/// </summary>
	public static List<BeamMirrorPosition> ConvertBeamMirrorPosition(DoubleXYPositions pos)
	{
		var listOfPositions = new List<BeamMirrorPosition>()
		{
			new BeamMirrorPosition { X = pos.X1, Y = pos.Y1 },
		};
		if (pos.HasSecondMirror)
		{
			listOfPositions.Add(new BeamMirrorPosition { X = pos.X2, Y = pos.Y2 });
		}

		return listOfPositions;
	}

	public static List<ForwardedBeamPosition> GetBeamPositions(IBeamStabilization outputBeamStabilizer, bool hasOutputBeamStabilization)
	{
		// The stabilizer is queried before the flag is checked, so GetCurrentBeamPositions runs
		// even when output stabilization is off.
		var outputBeamPositions = outputBeamStabilizer.GetCurrentBeamPositions();
		var beamPositions = new List<ForwardedBeamPosition>();
		// The result is empty when stabilization is disabled or no positions are reported.
		// Otherwise null entries are skipped, and X, Y, Distance and Intensity are copied from
		// each remaining reading.
		if (hasOutputBeamStabilization && outputBeamPositions.Count > 0)
		{
			beamPositions.AddRange(outputBeamPositions.Where((stabilizer) => stabilizer != null).Select((stabilizer) => new ForwardedBeamPosition { X = stabilizer.X, Y = stabilizer.Y, Distance = stabilizer.Distance, Intensity = stabilizer.Intensity }));
		}

		return beamPositions;
	}
}

/*
 * Static helpers between a beam stabilizer and the rest of the app. They load the stabilizer's
 * JSON settings file, or create it from the current settings when it is missing. They turn a
 * two-mirror position into a list of mirror positions and copy the current beam readings into
 * forwarded positions. The methods share no state, so they can be called in any order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BeamPositioning.Models;
using Newtonsoft.Json;
using QuadrantsBeamPositioning.Beam;
using Utils;

namespace LightComposer.Device.Helpers.BeamHelpers
{
    public static class BeamServices
    {
        /// <summary>
        /// If the settings file exists, its JSON is deserialized and applied to the stabilizer;
        /// otherwise the stabilizer's current settings are written as indented JSON, so a later
        /// call finds a file to load.
        /// </summary>
        public static void AfterBeamStabilizationSetup(string settingsFile, DualBeamViewModel outputBeamStabilizer)
        {
            if (File.Exists(settingsFile))
            {
                var strSettings = File.ReadAllText(settingsFile);
                var outputSettings = JsonConvert.DeserializeObject<StabilizationSystemSettings>(strSettings);
                outputBeamStabilizer.ApplySettings(outputSettings);
            }
            else
            {
                
                var outputSettings = outputBeamStabilizer.GetSettings();
                File.WriteAllText(settingsFile,
                    JsonConvert.SerializeObject(outputSettings, Formatting.Indented));
            }
        }

        /// <summary>
        /// The first mirror is always included and the second only when HasSecondMirror is set, so
        /// the list has one or two entries in mirror order.
        /// </summary>
        public static List<global::BeamMirrorPosition> ConvertBeamMirrorPosition(DoubleXYPositions pos)
        {
            var list = new List<global::BeamMirrorPosition>
            {
                new global::BeamMirrorPosition { X = pos.X1, Y = pos.Y1 }
            };
            if (pos.HasSecondMirror)
            {
                list.Add(new global::BeamMirrorPosition
                {
                    X = pos.X2, Y = pos.Y2
                });
            }

            return list;
        }

        public static List<global::ForwardedBeamPosition> GetBeamPositions(IBeamStabilization outputBeamStabilizer, bool hasOutputBeamStabilization)
        {
            var currentStabilizerBeamPositions = outputBeamStabilizer.GetCurrentBeamPositions();
            var groupedBeamPositions = new List<ForwardedBeamPosition>();
            // The result is empty when stabilization is off or there are no readings; null
            // readings are skipped, so it can be shorter than the input.
            if (hasOutputBeamStabilization && currentStabilizerBeamPositions.Count > 0)
            {
                groupedBeamPositions.AddRange(currentStabilizerBeamPositions.Where(
                    stabilizer => stabilizer != null).Select(stabilizer => new global::ForwardedBeamPosition
                {
                    X = stabilizer.X,
                    Y = stabilizer.Y,
                    Distance = stabilizer.Distance,
                    Intensity = stabilizer.Intensity
                }));
            }

            return groupedBeamPositions;
        }
    }
}

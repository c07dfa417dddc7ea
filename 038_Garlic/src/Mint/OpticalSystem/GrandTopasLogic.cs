/*
 * Computes every motor's position for a requested output wavelength and interaction, and lists the
 * chained interactions a device configuration can give. CalculateEverything hands off to
 * Calculate, which collects candidate positions per motor in one shared dictionary from three
 * sources: neutral positions, the motor curves of each stage walked from the top device down, and
 * separation devices via AddSeparation. Resolve then settles each motor's list by priority and
 * conflict option. Every failure travels back as a message string, which CalculateEverything turns
 * into a failed result. CalculateAllExpandedInteractions builds chains device by device, so the
 * expansions of lower devices exist before higher devices are matched against them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mint.Abstractions;
using Mint.Abstractions.Generic;
using Mint.Services;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// Turns a wavelength and an interaction into motor positions, and lists the interactions a
    /// configuration can give.
    /// </summary>
    public static class GrandTopasLogic
    {
        /// <summary>
        /// Neutral positions are applied before any interaction position, separation positions
        /// after them.
        /// </summary>
        private const int NeutralPriorityShift = -1000;
        /// <summary>
        /// With these shifts, device 2 gives neutral priority -998, curve priority 2 and separation
        /// priority 1002. The ordering holds as long as device indices stay between -1000 and 1000.
        /// </summary>
        private const int SeparationPriorityShift = 1000;

        /// <summary>
        /// Samples per segment of an input curve when mapping a range through it.
        /// </summary>
        private const int SamplesPerSegment = 16;

        /// <summary>
        /// Calculates every motor's position for the wavelength with the interaction. The optical
        /// devices are walked from the last the interaction uses down to device 0: each checks its
        /// output range, gives the positions of its motor curves (offset added, and the background
        /// offset when background is set) and turns its output wavelength into the input wavelength
        /// the device below must give. Neutral positions of all devices (when
        /// includeNeutralPositions) come first, then the devices in index order, then the
        /// separation devices: an Overwrite position replaces what came before, an Additive one is
        /// added to it, and a ForceOverrideOutsidePriority one wins over all others. Named
        /// positions are looked up in namedMotorPositions (by motor index) and given in steps.
        /// When the output can't be set the result fails with a message.
        /// </summary>
        public static WavelengthCalculationResult CalculateEverything(OpticalDevicesConfiguration opticalConfiguration,
                                                                      SeparationDevicesConfiguration separationConfiguration,
                                                                      Dictionary<int, List<NamedMotorPosition>> namedMotorPositions,
                                                                      string interaction,
                                                                      double wavelength,
                                                                      bool includeNeutralPositions,
                                                                      bool background)
        {
            // Calculate fills this result as it goes (motor positions, messages, indirect-use
            // flag). On failure that partial state is dropped, because a fresh result carrying
            // only the interaction and wavelength is returned instead.
            var result = new WavelengthCalculationResult { Interaction = interaction, Output = wavelength };
            string failure = Calculate(result, opticalConfiguration, separationConfiguration, namedMotorPositions, interaction, wavelength, includeNeutralPositions, background);
            if (failure != null)
            {
                return new WavelengthCalculationResult(failure, false) { Interaction = interaction, Output = wavelength };
            }
            // IsSuccess is set only here, after Calculate has returned no message.
            result.IsSuccess = true;
            return result;
        }

        /// <summary>
        /// Every interaction the configuration can give, one per chain of interactions: an
        /// interaction of device n is combined with each interaction of the devices below that its
        /// lower parts ("@" for any) match. Type is the full interaction, BaseType the configured
        /// one, and OutputRange its output range cut to what the chain below can feed it.
        /// Combinations with nothing in range are left out.
        /// </summary>
        public static List<BasicInteractionInfo> CalculateAllExpandedInteractions(IEnumerable<Interaction> allInteractions)
        {
            var expanded = new List<BasicInteractionInfo>();
            // Groups are visited in ascending device index, so every chain ending at a lower
            // device is already in expanded when a higher device looks for matches.
            foreach (var byDevice in allInteractions.GroupBy(DeviceIndexOf).OrderBy(d => d.Key))
            {
                // The snapshot is taken before this device's stages are added, so a stage never
                // matches another stage of the same device.
                var lower = expanded.ToList();
                foreach (Interaction stage in byDevice)
                {
                    // parts[0] is the stage's own part, and tail is what the devices below it must
                    // do.
                    List<string> parts = stage.Type.SplitFullInteraction();
                    List<string> tail = parts.Skip(1).ToList();
                    // When every lower part is Non, the stage takes nothing from below and is
                    // listed once with its configured range.
                    if (tail.All(InteractionSH.IsNon))
                    {
                        expanded.Add(CreateInfo(stage, stage.Type, stage.OutputRange, stage.CanMeasureBackground));
                        continue;
                    }
                    // The joined tail may hold "@" wildcards, and it is tested against each full
                    // lower type.
                    string tailPattern = InteractionSH.JointInteractions(tail);
                    foreach (BasicInteractionInfo source in lower.Where(d => InteractionSH.DoesExpandedInteractionMatch(tailPattern, d.Type)))
                    {
                        // The source's output range is pushed through this stage's input points
                        // and then cut to the stage's own range. For example, a source giving
                        // 600–800 nm that maps to 1200–1400 nm, cut to a stage range of 1300–2000
                        // nm, leaves 1300–1400 nm.
                        DoubleRange range = MapRangeThroughInputPoints(source.OutputRange, stage).FindIntersection(stage.OutputRange);
                        if (range.IsEmpty)
                        {
                            continue;
                        }
                        // The source type is padded at the front with Non up to the tail's length.
                        // With a two-part tail and a one-part source type, the source becomes Non
                        // plus its part, so the joined type has as many parts as the stage's own.
                        string type = InteractionSH.JointInteractions(new[] { parts[0] }.Concat(PadWithNon(source.Type, tail.Count)));
                        // Background is possible when either this stage or the chain below it
                        // supports it.
                        expanded.Add(CreateInfo(stage, type, range, stage.CanMeasureBackground || source.CanMeasureBackground));
                    }
                }
            }
            return expanded;
        }

        private static string Calculate(WavelengthCalculationResult result,
                                        OpticalDevicesConfiguration opticalConfiguration,
                                        SeparationDevicesConfiguration separationConfiguration,
                                        Dictionary<int, List<NamedMotorPosition>> namedMotorPositions,
                                        string interaction,
                                        double wavelength,
                                        bool includeNeutralPositions,
                                        bool background)
        {
            // These checks run before any candidate is gathered, so a bad request fails without
            // partial work.
            if (opticalConfiguration == null)
            {
                return "No optical configuration is loaded.";
            }
            if (string.IsNullOrWhiteSpace(interaction))
            {
                return "No interaction is given.";
            }
            if (double.IsNaN(wavelength) || double.IsInfinity(wavelength))
            {
                return "Wavelength " + wavelength + " is not a number.";
            }

            // Each motor index maps to every position proposed for it. Nothing is decided until
            // Resolve runs at the end.
            var candidates = new Dictionary<int, List<MotorPositionCalculationResult>>();
            string failure;

            if (includeNeutralPositions)
            {
                // Neutral positions come from every device, including devices the interaction
                // doesn't use.
                foreach (OpticalDevice device in opticalConfiguration.OpticalDevices)
                {
                    foreach (NeutralMotorPosition neutral in device.NeutralPositions)
                    {
                        MotorPositionCalculationResult position;
                        if (neutral.UseNamedPositionToResolveValue)
                        {
                            failure = ResolveNamedPosition(namedMotorPositions, neutral.MotorIndex, neutral.NamedPosition, out position);
                            if (failure != null)
                            {
                                return failure;
                            }
                        }
                        else
                        {
                            position = new MotorPositionCalculationResult(MotorPositionDecidedByEnum.NeutralPosition, neutral.Position);
                        }
                        // The shift keeps neutral positions below every curve and separation
                        // priority, so they are applied first.
                        position.Priority = device.Index + NeutralPriorityShift;
                        AddCandidate(candidates, neutral.MotorIndex, position);
                    }
                }
            }

            // current always holds the wavelength device i must output. It starts as the requested
            // wavelength and becomes each stage's input as the loop moves down.
            int deviceIndex = interaction.CalculateDeviceIndex();
            var outputs = new Dictionary<int, double>();
            double current = wavelength;
            bool canMeasureBackground = false;
            for (int i = deviceIndex; i >= 0; i--)
            {
                // Outputs are recorded before the Non check, so skipped devices still report the
                // wavelength passing through them for separation devices.
                outputs[i] = current;
                List<string> parts = InteractionSH.ShrinkForSpecificDevice(interaction, i).SplitFullInteraction();
                string stageType = InteractionSH.JointInteractions(parts);
                // A Non part means device i passes current through unchanged, so no conversion
                // happens and no device lookup is needed.
                if (InteractionSH.IsNon(parts[0]))
                {
                    continue;
                }

                OpticalDevice device = opticalConfiguration.OpticalDevices.FirstOrDefault(d => d.Index == i);
                if (device == null)
                {
                    return "Interaction " + interaction + " requires optical device " + i + ", which is not in the configuration.";
                }
                Interaction stage = device.FindInteraction(stageType);
                if (stage == null)
                {
                    return "Interaction " + stageType + " does not exist in optical device " + i + ".";
                }
                // Only the topmost stage decides whether the result is for indirect use.
                if (i == deviceIndex)
                {
                    result.IsForIndirectUseOnly = stage.IsForIndirectUseOnly;
                }
                DoubleRange outputRange = stage.OutputRange;
                // The range is checked before any curve is evaluated, so an out-of-range request
                // adds no curve candidates.
                if (!outputRange.IsValueInRange(current))
                {
                    return "Interaction " + stage.Type + " can not provide " + current + " nm output"
                           + (outputRange.IsEmpty ? "." : " (range " + outputRange.From + " to " + outputRange.To + " nm).");
                }
                canMeasureBackground |= stage.CanMeasureBackground;

                // Curve positions get priority i, so curves of higher devices are applied after
                // lower ones for a shared motor.
                foreach (MotorPositionCurve curve in stage.MotorPositionCurves.Concat(stage.ParametricMotorPositionCurves))
                {
                    double position = curve.CalculateOutputWithOffset(current);
                    // A single curve without a value fails the whole calculation rather than
                    // leaving that motor unset.
                    if (double.IsNaN(position))
                    {
                        return "Motor " + curve.MotorIndex + " (" + curve.MotorTitle + ") has no position in interaction " + stage.Type + " for " + current + " nm.";
                    }
                    if (background)
                    {
                        // The background offset is added on top of the value that already includes
                        // the curve offset.
                        position += curve.BackgroundOffset;
                    }
                    AddCandidate(candidates, curve.MotorIndex, new CalibrationCurvePointCalculationResult(MotorPositionDecidedByEnum.FitCurve, position, stage.Type, i)
                    {
                        ConflictOption = curve.ConflictOption,
                        Priority = i
                    });
                }

                // The input points turn this output into the input the device below must give. If
                // 1600 nm output comes from 800 nm input, current becomes 800 for device i-1.
                double input = CurvePointHelpers.CalculateWavelengthAtSpecificOutput(current, stage.InputPoints);
                bool lowerDeviceTakesPart = parts.Skip(1).Any(d => !InteractionSH.IsNon(d));
                // A NaN input is fatal only when a lower device still has work. Otherwise the
                // remaining iterations all hit Non and simply record NaN as their output.
                if (double.IsNaN(input) && lowerDeviceTakesPart)
                {
                    return "Interaction " + stage.Type + " has no input wavelength for " + current + " nm output.";
                }
                current = input;
            }

            // This is checked after the loop because any stage in the chain can enable background.
            if (background && !canMeasureBackground)
            {
                return "Interaction " + interaction + " can't measure background.";
            }
            // Devices above the interaction's top device see the final output wavelength.
            foreach (OpticalDevice device in opticalConfiguration.OpticalDevices.Where(d => d.Index > deviceIndex))
            {
                outputs[device.Index] = wavelength;
            }

            if (separationConfiguration != null)
            {
                // Separation candidates are added after all curve candidates, so their higher
                // priorities are applied last.
                failure = AddSeparation(result, candidates, separationConfiguration, namedMotorPositions, interaction, wavelength, outputs);
                if (failure != null)
                {
                    return failure;
                }
            }

            // Motors are resolved in ascending index, and the first conflict stops the whole
            // calculation.
            foreach (var motor in candidates.OrderBy(d => d.Key))
            {
                failure = Resolve(motor.Key, motor.Value, out MotorPositionCalculationResult position);
                if (failure != null)
                {
                    return failure;
                }
                result.MotorPositions[motor.Key] = position;
            }
            // Device outputs are attached only when every motor resolved.
            result.OpticalDeviceOutputs = outputs;
            return null;
        }

        /// <summary>
        /// A separation device works on the wavelength leaving the optical device of its index
        /// (the final output when there is none) and on the interaction as that device sees it.
        /// </summary>
        private static string AddSeparation(WavelengthCalculationResult result,
                                            Dictionary<int, List<MotorPositionCalculationResult>> candidates,
                                            SeparationDevicesConfiguration separationConfiguration,
                                            Dictionary<int, List<NamedMotorPosition>> namedMotorPositions,
                                            string interaction,
                                            double wavelength,
                                            Dictionary<int, double> outputs)
        {
            foreach (SeparationDevice device in separationConfiguration.SeparationDevices)
            {
                // A device whose index has no recorded output, such as a negative index, works on
                // the final wavelength.
                double deviceWavelength = outputs.TryGetValue(device.Index, out double output) ? output : wavelength;
                // A negative index sees the whole interaction rather than a part shrunk to one
                // device.
                string deviceInteraction = device.Index >= 0 ? InteractionSH.ShrinkForSpecificDevice(interaction, device.Index) : interaction;

                foreach (SeparationMotorPositionCurve curve in device.MotorPositionCurves)
                {
                    // Only the first matching point counts, so the order of Points decides
                    // overlaps.
                    SeparationCurveMotorPoint point = curve.Points.FirstOrDefault(d => d.Matches(deviceInteraction, deviceWavelength));
                    if (point == null)
                    {
                        continue;
                    }
                    MotorPositionCalculationResult position;
                    if (point.UseNamedPositionToResolveValue)
                    {
                        string failure = ResolveNamedPosition(namedMotorPositions, curve.Index, point.NamedPosition, out position);
                        if (failure != null)
                        {
                            return failure;
                        }
                    }
                    else
                    {
                        // A direct point value is taken as steps and marked as decided by fit
                        // curve.
                        position = new MotorPositionCalculationResult(MotorPositionDecidedByEnum.FitCurve, point.Output) { IsPositionInSteps = true };
                    }
                    // The shift keeps separation positions above every curve priority, so they are
                    // applied after the curves.
                    position.Priority = device.Index + SeparationPriorityShift;
                    AddCandidate(candidates, curve.Index, position);
                }

                foreach (SeparationMessenger messenger in device.Messengers)
                {
                    SeparationCurveMessagePoint point = messenger.Points.FirstOrDefault(d => d.Matches(deviceInteraction, deviceWavelength));
                    // Each messenger adds at most one message, from its first matching point.
                    if (point != null)
                    {
                        result.Messages.Add(new MessageData(device.Index, messenger.Index, messenger.Title, point.Image, false));
                    }
                }
            }
            return null;
        }

        private static string ResolveNamedPosition(Dictionary<int, List<NamedMotorPosition>> namedMotorPositions, int motorIndex, string name, out MotorPositionCalculationResult position)
        {
            position = null;
            List<NamedMotorPosition> named = null;
            // A missing dictionary, a motor without an entry, and a null list all give the same
            // message.
            if (namedMotorPositions == null || !namedMotorPositions.TryGetValue(motorIndex, out named) || named == null)
            {
                return "Motor " + motorIndex + " has no named positions, so \"" + name + "\" can't be found.";
            }
            // Both lookups ignore case. A match on Name anywhere in the list wins over a ShortName
            // match, even when the ShortName entry comes first.
            NamedMotorPosition found = named.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
                                       ?? named.FirstOrDefault(d => string.Equals(d.ShortName, name, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                return "Motor " + motorIndex + " has no named position \"" + name + "\".";
            }
            // Named positions are always in steps, which matters when Resolve adds positions
            // together.
            position = new MotorPositionCalculationResult(MotorPositionDecidedByEnum.NamedPosition, found.Position) { IsPositionInSteps = true };
            return null;
        }

        private static void AddCandidate(Dictionary<int, List<MotorPositionCalculationResult>> candidates, int motorIndex, MotorPositionCalculationResult position)
        {
            // A motor's list is created on its first candidate, so only motors with candidates
            // reach Resolve.
            if (!candidates.TryGetValue(motorIndex, out List<MotorPositionCalculationResult> list))
            {
                list = new List<MotorPositionCalculationResult>();
                candidates[motorIndex] = list;
            }
            list.Add(position);
        }

        /// <summary>
        /// One motor's positions in priority order: Overwrite replaces, Additive adds; a
        /// ForceOverrideOutsidePriority position (the highest-priority one of them) wins outright.
        /// The result is marked Overwrite.
        /// </summary>
        private static string Resolve(int motorIndex, List<MotorPositionCalculationResult> positions, out MotorPositionCalculationResult resolved)
        {
            resolved = null;
            // OrderBy is stable, so equal priorities keep the order they were added in.
            List<MotorPositionCalculationResult> ordered = positions.OrderBy(d => d.Priority).ToList();
            List<MotorPositionCalculationResult> forced = ordered.Where(d => d.ConflictOption == PositionConflictOption.ForceOverrideOutsidePriority).ToList();
            if (forced.Any())
            {
                // After sorting, the last forced position has the highest priority. Among equal
                // priorities it is the one added last, and every other candidate is ignored.
                resolved = Copy(forced.Last());
            }
            else
            {
                foreach (MotorPositionCalculationResult position in ordered)
                {
                    // The first position becomes the base whatever its option, and any later
                    // Overwrite drops what has built up so far.
                    if (resolved == null || position.ConflictOption == PositionConflictOption.Overwrite)
                    {
                        resolved = Copy(position);
                        continue;
                    }
                    // Additive positions can be added only in the same unit. A unit value added to
                    // a step value fails instead of mixing them.
                    if (resolved.IsPositionInSteps != position.IsPositionInSteps)
                    {
                        return "Motor " + motorIndex + ": an additive position in " + (position.IsPositionInSteps ? "steps" : "units")
                               + " can't be added to a position in " + (resolved.IsPositionInSteps ? "steps" : "units") + ".";
                    }
                    // For example, Overwrite 5 at priority 1 followed by Additive 2 at priority 3
                    // gives 7 at priority 3.
                    resolved.Position += position.Position;
                    resolved.Priority = position.Priority;
                }
            }
            // The settled value is marked Overwrite, since it already holds every contribution.
            resolved.ConflictOption = PositionConflictOption.Overwrite;
            return null;
        }

        private static MotorPositionCalculationResult Copy(MotorPositionCalculationResult source)
        {
            // Resolve changes its result in place, so it works on a copy and the candidates stay
            // as they were. A curve result keeps its subtype along with its interaction and device
            // index.
            MotorPositionCalculationResult copy = source is CalibrationCurvePointCalculationResult curvePosition
                ? new CalibrationCurvePointCalculationResult(source.DecidedBy, source.Position, curvePosition.Interaction, curvePosition.DeviceIndex)
                : new MotorPositionCalculationResult(source.DecidedBy, source.Position);
            copy.IsPositionInSteps = source.IsPositionInSteps;
            copy.ConflictOption = source.ConflictOption;
            copy.Priority = source.Priority;
            return copy;
        }

        private static int DeviceIndexOf(Interaction interaction)
        {
            // Without a parent device, the index comes from the part count. A three-part type
            // gives device 2.
            return interaction.ParentOpticalDevice?.Index ?? interaction.Type.SplitFullInteraction().Count - 1;
        }

        private static BasicInteractionInfo CreateInfo(Interaction stage, string type, DoubleRange range, bool canMeasureBackground)
        {
            return new BasicInteractionInfo()
            {
                Type = type,
                BaseType = stage.Type,
                Description = stage.Description,
                OutputRange = new DoubleRange(range.From, range.To),
                CanMeasureBackground = canMeasureBackground,
                IsForIndirectUseOnly = stage.IsForIndirectUseOnly
            };
        }

        private static IEnumerable<string> PadWithNon(string interaction, int partCount)
        {
            List<string> parts = interaction.SplitFullInteraction();
            // Padding is added only at the front. A type with more parts than partCount is passed
            // through unchanged.
            return Enumerable.Repeat(InteractionSH.Non, Math.Max(0, partCount - parts.Count)).Concat(parts);
        }

        /// <summary>
        /// The outputs the stage gives for the inputs of the range that its input points cover.
        /// </summary>
        private static DoubleRange MapRangeThroughInputPoints(DoubleRange inputRange, Interaction stage)
        {
            // Points are sorted by input, so the first and last give the span the curve covers.
            List<CurvePoint> points = stage.InputPoints.OrderBy(d => d.Input).ToList();
            if (points.Count == 0)
            {
                return DoubleRange.EmptyRange;
            }
            // Only the part of the range the points cover can be mapped, and an empty overlap
            // means nothing can be fed.
            DoubleRange covered = inputRange.FindIntersection(new DoubleRange(points.First().Input, points.Last().Input));
            if (covered.IsEmpty)
            {
                return DoubleRange.EmptyRange;
            }
            // The covered endpoints are always sampled, together with evenly spaced samples on
            // each segment that fall inside the range.
            var inputs = new List<double> { covered.From, covered.To };
            for (int i = 1; i < points.Count; i++)
            {
                double from = points[i - 1].Input;
                double to = points[i].Input;
                for (int k = 0; k <= SamplesPerSegment; k++)
                {
                    // With SamplesPerSegment 16, a segment from 600 to 800 is sampled every 12.5
                    // nm, including both of its ends.
                    double x = from + (to - from) * k / SamplesPerSegment;
                    if (covered.IsValueInRange(x))
                    {
                        inputs.Add(x);
                    }
                }
            }
            // Samples without an output are dropped. Taking the minimum and maximum keeps the
            // range right even when the curve rises and then falls.
            List<double> outputs = inputs.Select(d => CurvePointHelpers.CalculateOutputAtSpecificWavelength(d, points)).Where(d => !double.IsNaN(d)).ToList();
            if (outputs.Count == 0)
            {
                return DoubleRange.EmptyRange;
            }
            return new DoubleRange(outputs.Min(), outputs.Max());
        }
    }
}

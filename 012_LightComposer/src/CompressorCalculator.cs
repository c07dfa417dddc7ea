/*
 * Turns a requested GDD at a wavelength into compressor motor positions, using calibration
 * interactions read from the optical configuration that the injected inputs supply. It also adds
 * and edits GDD preset curves and writes the configuration back through the same inputs. For each
 * lookup, the interactions of one mixer are sorted into by-wavelength curves, GDDMIN/GDDMAX
 * curves, GDDOFFSET curves and GDDPRESET curves, and GDD ranges come from the by-wavelength or
 * min/max set shifted by each offset's dummy-motor value. A position request picks the
 * smallest-magnitude offset that fits and computes base positions for the remaining GDD. It then
 * adds the offset's own motors and a message naming the offset. That message lets
 * CalculateGDDForClosestMotorPositions reuse the same offset on another interaction and search,
 * with Brent's method, for the GDD whose motor positions lie closest to a reference.
 */
using Accord.Math;
using Accord.Math.Optimization;
using Mint.Abstractions.Generic;
using Mint.OpticalSystem;
using Mint.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;
using GeometRi;
using MoreLinq;

namespace LightComposer
{
    public class CompressorCalculator
    {
        
        /// <summary>
        /// Source of the optical configuration, of motor ranges in units and of the baseline
        /// positions returned by CheckIfCanSetOutput; every calibration lookup asks it for the
        /// configuration again, so each call works on whatever it returns at that moment.
        /// </summary>
        private IMotorPositionCalculatorInputs Injected { get; }
        /// <summary>
        /// Index of the optical device whose interactions are considered; every Get...Interactions
        /// filter compares ParentOpticalDevice.Index against it.
        /// </summary>
        public int ContainingMixerIndex { get; }

        /// <summary>
        /// Failure result for a GDD outside the calibrated range; both numbers are formatted with
        /// ToNiceString(5) and the success flag is false.
        /// </summary>
        private WavelengthCalculationResult FailedGDDResult(double wavelength, double gdd)
        {
            return new WavelengthCalculationResult("Requested GDD " + gdd.ToNiceString(5) + " is out of range for wavelength " + wavelength.ToNiceString(5) + " nm.", false);
        }
        /// <summary>
        /// Same shape as FailedGDDResult but used when the GDD was in range and the position
        /// geometry in FindZFromTwoPointsIn3D produced no value.
        /// </summary>
        private WavelengthCalculationResult FailedGDDCalcResult(double wavelength, double gdd)
        {
            return new WavelengthCalculationResult("Requested GDD " + gdd.ToNiceString(5) + " for wavelength " + wavelength.ToNiceString(5) + " nm: motors position calculation error.", false);
        }

        /// <summary>
        /// Only stores the mixer index and inputs; nothing is read from the configuration until a
        /// method runs.
        /// </summary>
        public CompressorCalculator(int containingMixerIndex, IMotorPositionCalculatorInputs injected)
        {
            this.ContainingMixerIndex = containingMixerIndex;
            this.Injected = injected;
        }



        /// <summary>
        /// Returns the GDD to request for interaction at wavelength so that its motors land as near
        /// as possible to where refGDD puts them for refInteraction at refWavelength, while keeping
        /// the same offset curve. Returns NaN when the reference fails, when it carries no offset
        /// message, or when the target has no offset with a matching name.
        /// </summary>
        public double CalculateGDDForClosestMotorPositions(string interaction, double wavelength, string refInteraction, double refWavelength, double refGDD)
        {
            
            // The reference is resolved with every offset allowed, so its offset is whichever one
            // _CalculateDispersionPositions chose.
            WavelengthCalculationResult refPos = CalculateDispersionPositions(refInteraction, refWavelength, refGDD);
                
            if (!refPos.IsSuccess)
            {
                return double.NaN;
            }

            // The offset name is read back from the message that
            // ModifyCalculationResultWithGDDOffsetMotor adds; any message whose MessengerIndex
            // lies in the GDDMessengerMinIndex..GDDMessengerMaxIndex band is accepted, and the
            // first one wins.
            MessageData offsetMessage = refPos.Messages.Where(d => d.MessengerIndex >= GDDMessengerMinIndex && d.MessengerIndex <= GDDMessengerMaxIndex).FirstOrDefault();
            if (offsetMessage == null)
            {
                return double.NaN;
            }

            // Dispersion of the target interaction; the offset matched below must belong to it,
            // not to the reference.
            var dispersion = this.GetDispersionInteractions(interaction);
            // Matching is case-insensitive and by suffix: an offset whose first type segment is
            // "GDDOFFSET A" matches message text "A", because the upper-cased segment ends with
            // "A".
            var offsetInt = dispersion.Offsets.Where
                                                (
                                                    d => d.Type.SplitFullInteraction().First().ToUpperInvariant().EndsWith(offsetMessage.Text.ToUpperInvariant())
                                                )
                                             .FirstOrDefault();
            if (offsetInt == null)
            {
                return double.NaN;
            }

            // The target offset value stays fixed for the whole search; if the target wavelength
            // lies outside that offset's OutputRange it is NaN, and the value returned at the end
            // is NaN too.
            double preferedOffset = CalculateGDDDummyPositionForWavelength(wavelength, offsetInt);

            // The search interval is the base range before any offset, taken at the target
            // wavelength.
            var rangeWithoutOffset = CalculateDispersionRangeNoOffset(wavelength, dispersion);

            var testGDDs = new List<double>();
            testGDDs.Add(rangeWithoutOffset.From);
            // The step is one fiftieth of Diff; for example, if Diff is 1500 for [-500, 1000], the
            // samples run -500, -470, … and the loop ends once the last one reaches or passes To,
            // giving about 51 samples.
            double step = rangeWithoutOffset.Diff / 50.0;
            while (testGDDs.Last() < rangeWithoutOffset.To)
            {
                testGDDs.Add(testGDDs.Last() + step);
            }

            // Pairs each sampled base GDD with its motor positions; the second GDD argument only
            // feeds failure messages. The query is lazy and runs when the normalization factors
            // are built.
            var preCalculated = testGDDs.Select(d => Tuple.Create(d, CalculateMotorPositionsWithoutOffset(wavelength, interaction, dispersion, d, d + preferedOffset)));

            // A motor that never moves across the samples gets a factor of 0. The distance
            // function leaves such motors out. The normalization also needs every sample
            // to produce motor positions, failed ones included.
            var normalizationFactors = preCalculated.SelectMany(d => d.Item2.MotorPositions).GroupBy(d => d.Key).ToDictionary(d => d.Key, d => d.Max(s => s.Value.Position) - d.Min(s => s.Value.Position));


            // Objective for the minimizer: normalized motor distance between the reference and the
            // positions for a trial base GDD, with the target offset added only for messages.
            Func<double, double> motorPosDifferenceFromGDD = testGDD => CalculateMotorPosDifferenceFromGDD(interaction, wavelength, dispersion, testGDD, testGDD + preferedOffset, refPos, normalizationFactors);
            
            // Brent's method assumes a single minimum in [From, To], found to a tolerance of 1e-6
            // within 500 iterations. It finds the base GDD that minimizes normalized motor
            // distance; the result is that GDD with the held offset added.
            BrentSearch closestGDDMatch = new BrentSearch(motorPosDifferenceFromGDD, rangeWithoutOffset.From, rangeWithoutOffset.To, 1e-6, 500);
            closestGDDMatch.Minimize();

            // Adding the held offset back turns the base GDD into a full request; for example, a
            // best base GDD of 420 with an offset of 1000 returns 1420.
            return closestGDDMatch.Solution + preferedOffset;

        }

        /// <summary>
        /// Euclidean distance, in normalized units, between a trial result and the reference. It
        /// counts only motors present in both, given in units rather than steps, and with a nonzero
        /// factor. Positions written by offset curves (GDDOffsetPriority) are excluded on both
        /// sides, since the offset is held fixed. Example: a motor at 12 against a reference of 10
        /// with factor 4 adds (2/4)^2 = 0.25 before the square root.
        /// </summary>
        private double CalculateMotorPosDifferenceFromGDD(string interaction, double wavelength, 
                                                          DispersionInteractions dispersion, double gdd, double originalGDD, 
                                                          WavelengthCalculationResult refPos, 
                                                          Dictionary<int, double> normalizationFactors)
        {

            var refPositions = refPos.MotorPositions.Where(d => d.Value.Priority != GDDOffsetPriority);
            var newRes = CalculateMotorPositionsWithoutOffset(wavelength, interaction, dispersion, gdd, originalGDD);

            if (!newRes.IsSuccess)
            {
                // A failed trial scores 1e100 so that the minimizer moves away from GDDs that
                // cannot be resolved instead of reading them as close.
                return Math.Pow(10.0, 100.0);
            }

            return Math.Sqrt
                (
                    newRes.MotorPositions.Where(d => d.Value.Priority != GDDOffsetPriority).Select(d => Tuple.Create(d.Key, d.Value, refPositions.FirstOrDefault(s => s.Key == d.Key).Value))
                                         .Where(d => d.Item3 != null)
                                         .Where(d => !d.Item2.IsPositionInSteps && !d.Item3.IsPositionInSteps)
                                         .Where(d => normalizationFactors[d.Item1] != 0.0)
                                         .Sum
                                         (
                                            d => Math.Pow((d.Item2.Position - d.Item3.Position)/normalizationFactors[d.Item1], 2.0)
                                         )
                );

        }






        /// <summary>
        /// Same as CalculateDispersionPositions, but only offsets accepted by offsetFilter take
        /// part in both the range check and the offset choice; the filter sees the upper-cased full
        /// type and the bare offset name, as CheckOffsetInteractionFilterMatches passes them.
        /// </summary>
        public WavelengthCalculationResult CalculateDispersionPositionsWithOffsetFilter(string interaction, double wavelength, double gdd, Predicate<string> offsetFilter)
        {
            return this._CalculateDispersionPositions(interaction, wavelength, gdd, offsetFilter);
        }

        /// <summary>
        /// Every offset is allowed.
        /// </summary>
        public WavelengthCalculationResult CalculateDispersionPositions(string interaction, double wavelength, double gdd)
        {
            return this._CalculateDispersionPositions(interaction, wavelength, gdd, d => true);
        }

        



        /// <summary>
        /// Resolves gdd at wavelength into motor positions. It checks gdd against the span of the
        /// offset ranges, picks an offset, computes base positions for gdd minus that offset, then
        /// layers the offset's message and motors on top.
        /// </summary>
        private WavelengthCalculationResult _CalculateDispersionPositions(string interaction, double wavelength, double gdd, Predicate<string> offsetFilter)
        {
            var dispersion = this.GetDispersionInteractions(interaction);

            // This static overload is not shrunk by ModifyGDDRangeABit, so a GDD inside the 1-unit
            // margins hidden by the public range is still accepted here.
            var rangeExact = CalculateDispersionRange(wavelength, dispersion, offsetFilter);
            if (!rangeExact.IsValueInRange(gdd))
            {
                return FailedGDDResult(wavelength, gdd);
            }


            var rangeWithoutOffset = CalculateDispersionRangeNoOffset(wavelength, dispersion);


            // Each candidate keeps its type and its value at wavelength, and survives only when
            // gdd minus that value lies in the base range; the smallest absolute value wins.
            // Example: base range [-500, 1000], offsets 0 and 1000, gdd 1500: 1500 - 0 is out,
            // 1500 - 1000 = 500 is in, so offset 1000 is used.
            var fittingOffset = dispersion.Offsets.Where(d => CheckOffsetInteractionFilterMatches(offsetFilter, d.Type))
                                                  .Select(d => Tuple.Create(d.Type, CalculateGDDDummyPositionForWavelength(wavelength, d)))
                                                  .ToList()
                                                  .Where(d => !double.IsNaN(d.Item2) && rangeWithoutOffset.IsValueInRange(gdd - d.Item2))
                                                  .OrderBy(d => Math.Abs(d.Item2));
                                                            
            // A gdd that passed the span check can still end up here when it falls in a gap
            // between non-overlapping offset ranges.
            if (!fittingOffset.Any())
            {
                return new WavelengthCalculationResult(string.Format("Can't find gdd offset for wavelength {0:0.000} and gdd {1:0.000}", wavelength, gdd), false);
            }

            var offset = fittingOffset.First();
            // Looks the interaction up again by type to get the whole object, because the tuple
            // kept only its type.
            Interaction offsetInteraction = dispersion.Offsets.First(d => d.Type == offset.Item1);


            double gddWithoutOffset = gdd - offset.Item2;
            
            // The original gdd travels alongside so that failure messages report what the caller
            // asked for.
            WavelengthCalculationResult result = CalculateMotorPositionsWithoutOffset(wavelength, interaction, dispersion, gddWithoutOffset, gdd);
            // Neither this step nor the next checks result.IsSuccess, so a failed base result
            // still receives the offset message and motors.
            ModifyCalculationResultWithGDDOffsetMotor(result, offsetInteraction.Type);
            
            // This runs after the base result exists because Additive offsets add onto
            // positions already present in it.
            if (!ModifyCalculationResultWithGDDOffsetPhysicalMotors(result, offsetInteraction, interaction, wavelength))
            {
                // This failure result is built with success set to false, so callers that check
                // only IsSuccess treat it as a failure.
                return new WavelengthCalculationResult(string.Format("Can't set motor positions for wavelength {0:0.000} and gdd {1:0.000}", wavelength, gdd), false);
            }

            return result;
        }



        /// <summary>
        /// Records which offset was used: a message built with GDDMessengerMinIndex whose text is
        /// the first type segment with the GDDOFFSET prefix cut off and trimmed, so "GDDOFFSET A"
        /// gives "A".
        /// </summary>
        private static void ModifyCalculationResultWithGDDOffsetMotor(WavelengthCalculationResult result, string offsetInteractionTitle)
        {
            string offsetCalibrationOfferedName = offsetInteractionTitle.SplitFullInteraction().First().Substring(GDDOFFSET.Length).Trim();
            result.Messages.Add(new MessageData(0, GDDMessengerMinIndex, offsetCalibrationOfferedName, "", false));

        }

        /// <summary>
        /// Chooses the calibration style: by-wavelength curves when any exist, otherwise the
        /// GDDMIN/GDDMAX pair. gddToSetAfterOffset is the base GDD to reach, and originalGddRequest
        /// is only echoed in failure messages.
        /// </summary>
        private WavelengthCalculationResult CalculateMotorPositionsWithoutOffset(double wavelength, string interaction,
                                                                                 DispersionInteractions dispersion, double gddToSetAfterOffset, 
                                                                                 double originalGddRequest)
        {

            if (dispersion.ByWavelength.Any())
            {
                return CalculateMotorPositionsFromByWavelenghtCurves(wavelength, dispersion.ByWavelength, gddToSetAfterOffset, originalGddRequest);
            }
            else
            {
                return CalculateMotorPositionsFromByMinMaxCurves(wavelength, interaction, dispersion.ByMinMax, gddToSetAfterOffset, originalGddRequest);
            }

        }

        /// <summary>
        /// Min/max style: at this wavelength each common motor has one position on the GDDMIN curve
        /// and one on the GDDMAX curve. findYfromX2D receives the base range ends as x values and
        /// those two positions as y values, and is evaluated at the base GDD.
        /// </summary>
        private WavelengthCalculationResult CalculateMotorPositionsFromByMinMaxCurves(double wavelength, string interaction, List<Interaction> minMaxInteractions, double gddToSetAfterOffset, double originalGddRequest)
        {
            var rangeWithoutOffset = CalculateDispersionRangeNoOffsetByMinMax(wavelength, minMaxInteractions);
            // The range check comes first; the lookups below assume that both the GDDMIN and the
            // GDDMAX interaction exist.
            if (!rangeWithoutOffset.IsValueInRange(gddToSetAfterOffset))
            {
                return FailedGDDResult(wavelength, originalGddRequest);
            }

            var inrangeIter = minMaxInteractions.Where(d => d.Type.SplitFullInteraction().First() == GDDMIN).FirstOrDefault();
            var outrangeIter = minMaxInteractions.Where(d => d.Type.SplitFullInteraction().First() == GDDMAX).FirstOrDefault();

            var motorsMin = inrangeIter.MotorPositionCurves.Select(d => d.MotorIndex).ToList();
            var motorsMax = outrangeIter.MotorPositionCurves.Select(d => d.MotorIndex).ToList();
            // Only motors calibrated on both curves are positioned; the dummy motor is removed
            // because its curve output is read as GDD, not as a physical position.
            var commonMotors = motorsMin.Where(d => motorsMax.Contains(d)).ToList();
            int dummyMotorIndex = TryGetGDDDummyCurve(inrangeIter).MotorIndex;
            commonMotors.Remove(dummyMotorIndex);

            // The baseline from CheckIfCanSetOutput supplies the result object; its motor
            // positions are cleared and rebuilt below, so only its other fields carry over.
            var result = LeaveOnlySomeMotors(commonMotors, Injected.CheckIfCanSetOutput(new WavelengthDataSingleInteraction(wavelength, interaction)));
            result = result.DeepCloneUsingJsonSerialization();
            result.MotorPositions.Clear();

            foreach (var motor in commonMotors)
            {
                Func<double, Interaction, int, double> _calcPosOfMotorForWavelenght = (_wavelength, _interaction, motorIndex) =>
                {
                    var curve = _interaction.MotorPositionCurves.First(d => d.MotorIndex == motorIndex);
                    // Curve value at the wavelength plus the curve's constant Offset, the same
                    // reading used for dummy curves elsewhere here.
                    return curve.Points.CalculateOutputAtSpecificWavelength(wavelength) + curve.Offset;
                };


                double posMin = _calcPosOfMotorForWavelenght(wavelength, inrangeIter, motor);
                double posMax = _calcPosOfMotorForWavelenght(wavelength, outrangeIter, motor);
                double pos = EvmeVia.SpectrumAlgorithms.spectrumAlg.findYfromX2D(rangeWithoutOffset.From, rangeWithoutOffset.To, posMin, posMax, gddToSetAfterOffset);
                result.MotorPositions.Add(motor, new MotorPositionCalculationResult(MotorPositionDecidedByEnum.FitCurve, pos));

            }

            return result;
        }

        /// <summary>
        /// By-wavelength style: a curve for the exact wavelength is used directly. Otherwise the
        /// nearest lower and higher calibrated wavelengths are combined, and the request fails when
        /// either neighbour is missing.
        /// </summary>
        private WavelengthCalculationResult CalculateMotorPositionsFromByWavelenghtCurves(double wavelength, List<Interaction> byWavelength, double gddToSetAfterOffset, double originalGddRequest)
        {
            //determine baseline result; try to find a curve for exact wavelength; else use the nearest two; 
            WavelengthCalculationResult result;
            // Exact double equality: a wavelength that differs from a curve's InputWavelength only
            // by rounding goes through the two-neighbour path instead.
            var exactFit = byWavelength.Where(d => d.InputWavelength() == wavelength).FirstOrDefault();
            if (exactFit != null)
            {
                result = CalculateGDDFromExactFitCurve(wavelength, gddToSetAfterOffset, exactFit);
            }
            else
            {
                // LastOrDefault and FirstOrDefault give the nearest neighbours because
                // GetByWavelengthCalibrationInteractions sorts the list by first input point.
                var lesserWLCurve = byWavelength.LastOrDefault(d => d.InputWavelength() < wavelength);
                var greaterWLCurve = byWavelength.FirstOrDefault(d => d.InputWavelength() > wavelength);
                if (lesserWLCurve == null || greaterWLCurve == null)
                {
                    return FailedGDDResult(wavelength, originalGddRequest);
                }

                result = IterpolateGDDFromTwoInteractions(wavelength, gddToSetAfterOffset, lesserWLCurve, greaterWLCurve);
            }

            return result;
            
        }


        /// <summary>
        /// Applies the chosen offset interaction's own motors to result at this wavelength.
        /// Additive motors shift an existing baseline position; all others are written as absolute
        /// positions tagged with GDDOffsetPriority. Returns false as soon as a shifted position
        /// leaves the motor's range in units, or an additive motor has no baseline; motors handled
        /// before that point stay applied in result.
        /// </summary>
        private bool ModifyCalculationResultWithGDDOffsetPhysicalMotors(WavelengthCalculationResult result, Interaction gddOffsetInteraction, string interaction, double wavelength)
        {
                        
            //physical motors
            foreach(var motor in gddOffsetInteraction.MotorPositionCurves)
            {
                // The offset contribution of this motor at the wavelength, including the curve
                // Offset.
                double offsetValue = motor.Points.CalculateOutputAtSpecificWavelength(wavelength) + motor.Offset;
                DoubleRange motorRange = this.Injected.GetMotorRangeInUnits(motor.MotorIndex); 

                if (motor.ConflictOption == PositionConflictOption.Additive)
                {
                    // Additive adds the offset onto an existing position. The local result is
                    // searched first; after that, the position the normal calibration would set
                    // for this wavelength.
                    var baseCalc = FindBaselineMotorPosition(result, motor);
                    if (baseCalc.Any())
                    {
                        //one can choose to use offsets that will make calibration fail, this is not an error :)
                        baseCalc.First().Value.Position += offsetValue;
                        // The range check applies to the shifted value; for example, range [0,
                        // 100], baseline 95 and offset 10 give 105, so the call fails.
                        if (motorRange.From > baseCalc.First().Value.Position || motorRange.To < baseCalc.First().Value.Position)
                        {
                            return false;
                        }
                        continue;
                    }

                    // The fallback baseline is fetched again from CheckIfCanSetOutput for this
                    // wavelength, shifted, checked, and then inserted into result under its motor
                    // index.
                    baseCalc = FindBaselineMotorPosition(Injected.CheckIfCanSetOutput(new WavelengthDataSingleInteraction(wavelength, interaction)), motor);
                    if (baseCalc.Any())
                    {
                        baseCalc.First().Value.Position += offsetValue;
                        if (motorRange.From > baseCalc.First().Value.Position || motorRange.To < baseCalc.First().Value.Position)
                        {
                            return false;
                        }
                        result.MotorPositions.Add(baseCalc.First().Key, baseCalc.First().Value);
                        continue;
                    }

                    // An additive motor with no baseline in either place fails the whole call.
                    return false;
                }
                else
                {
                    //overwrite all results
                    result.MotorPositions.Add(motor.MotorIndex, new MotorPositionCalculationResult(MotorPositionDecidedByEnum.FitCurve, offsetValue)
                    {
                        ConflictOption = PositionConflictOption.ForceOverrideOutsidePriority,
                        Priority = GDDOffsetPriority
                    });
                }

            }
            return true;
        }

        /// <summary>
        /// Tags motor entries written by offset curves; CalculateMotorPosDifferenceFromGDD leaves
        /// entries with this priority out of the distance.
        /// </summary>
        private int GDDOffsetPriority => 342942;

        /// <summary>
        /// Baseline candidates for an additive offset: entries for the curve's motor whose
        /// ConflictOption is ForceOverrideOutsidePriority, highest Priority first, so First() picks
        /// the strongest.
        /// </summary>
        private static IOrderedEnumerable<KeyValuePair<int, MotorPositionCalculationResult>> FindBaselineMotorPosition(WavelengthCalculationResult result, MotorPositionCurve curve)
        {
            var baseCalc = result.MotorPositions.Where(d => d.Key == curve.MotorIndex && d.Value.ConflictOption == PositionConflictOption.ForceOverrideOutsidePriority)
                                                .OrderByDescending(d => d.Value.Priority);
            return baseCalc;
        }

        /// <summary>
        /// Bounds of the MessengerIndex band scanned for the offset-name message;
        /// ModifyCalculationResultWithGDDOffsetMotor builds its message with the lower bound.
        /// </summary>
        static public int GDDMessengerMinIndex => 10430;
        static public int GDDMessengerMaxIndex => 10440;

        /// <summary>
        /// Returns a copy shrunk by 1 on each side, so [-500, 2000] becomes [-499, 1999]; empty or
        /// infinite ranges come back with the same bounds. A range narrower than 2, such as [0,
        /// 1.5], ends with From above To ([1, 0.5]).
        /// </summary>
        private DoubleRange ModifyGDDRangeABit(DoubleRange range_)
        {
            var range = new DoubleRange(range_.From, range_.To);
            if (range.IsEmpty || range.IsInfinite)
            {
                return range;
            }
            //modify range so that we don't get matched by resolution errors
            range.From += 1.0;
            range.To -= 1.0;
            return range;
        }

        /// <summary>
        /// Shrinks by 1, then snaps inward to multiples of 100: From = ceil((From+1)/100)*100 and
        /// To = floor((To-1)/100)*100. So [-500, 2000] and [-499.5, 1999.5] both become [-400,
        /// 1900]; empty or infinite input is returned as is.
        /// </summary>
        public DoubleRange SqueezeGDDRange(DoubleRange range_)
        {
            var every = 100.0;
            var range = new DoubleRange(range_.From, range_.To);
            if (range_.IsEmpty || range_.IsInfinite)
            {
                return range;
            }
            //modify range so that we don't get matched by resolution errors
            range.From = (Math.Ceiling((range_.From+1.0) / every) * every);
            range.To = (Math.Floor((range_.To-1.0) / every) * every);
            return range;
        }

        /// <summary>
        /// A blank interaction name gives an empty range; any exception while reading the
        /// configuration or computing the range is logged and also reported as an empty range.
        /// </summary>
        private DoubleRange _CalculateDispersionRange(string interaction, double wavelength, Predicate<string> offsetInteractionFilter)
        {
            if(string.IsNullOrWhiteSpace(interaction))
            {
                return DoubleRange.EmptyRange;
            }

            try
            {
                var dispersion = this.GetDispersionInteractions(interaction);
                return CalculateDispersionRange(wavelength, dispersion, offsetInteractionFilter);               
            }
            catch(Exception ex)
            {
                Utils.exceptionLogger.logException(ex);
                return DoubleRange.EmptyRange;
            }
        }

        /// <summary>
        /// Public range with every offset allowed, shrunk by ModifyGDDRangeABit.
        /// </summary>
        public DoubleRange CalculateDispersionRange(string interaction, double wavelength)
        {
            return ModifyGDDRangeABit(this._CalculateDispersionRange(interaction, wavelength, d => true));
        }

        /// <summary>
        /// As above, with offsets limited by the filter.
        /// </summary>
        public DoubleRange CalculateDispersionRange(string interaction, double wavelength, Predicate<string> offsetInteractionFilter)
        {
            return ModifyGDDRangeABit(this._CalculateDispersionRange(interaction, wavelength,offsetInteractionFilter));
        }
        /// <summary>
        /// Result of TempCalculateInfo: one entry per sampled wavelength.
        /// </summary>
        public class GDDCalibrationInfo
        {
            public List<GDDCalibrationSinglePointInfo> Points { get; set; } = new List<GDDCalibrationSinglePointInfo>();
        }

        /// <summary>
        /// GDD ranges of one interaction at one wavelength, one per matching offset curve, or a
        /// single empty range when there is no base range or no offset.
        /// </summary>
        public class GDDCalibrationSinglePointInfo
        {
            public double Wavelength { get; set; }
            public string Interaction { get; set; }
            /// <summary>
            /// True when the list is empty or every range in it is empty.
            /// </summary>
            public bool HasNoGDDCalibration 
            { 
                get
                {
                    if (!this.GDDRanges.Any())
                    {
                        return true;
                    }

                    return this.GDDRanges.All(d => d.IsEmpty);
                }
            }
            public List<DoubleRange> GDDRanges { get; set; } = new List<DoubleRange>();
        }

        /// <summary>
        /// Samples wavelengths from fromWL up to but excluding toWL in stepSize increments and
        /// records the unshrunk per-offset ranges at each one; 700 to 710 with step 5 gives points
        /// at 700 and 705. The dispersion interactions are read once for all points.
        /// </summary>
        public GDDCalibrationInfo TempCalculateInfo(string interaction, double fromWL, double toWL, double stepSize)
        {
            var disp = this.GetDispersionInteractions(interaction);
            var ret = new GDDCalibrationInfo();
            for (double wl = fromWL; wl < toWL; wl += stepSize)
            {
                var newPoint = new GDDCalibrationSinglePointInfo()
                {
                    Interaction = interaction,
                    Wavelength = wl,
                    GDDRanges = CalculateDispersionRangeExact(wl, disp, d => true)
                };
                ret.Points.Add(newPoint);
            }

            return ret;
        }


        /// <summary>
        /// An offset passes if the filter accepts either its whole type in upper case or its name
        /// after the GDDOFFSET prefix, trimmed and in original case. The Substring call relies on
        /// the prefix being present, which GetOffssetInteractions ensures for the offsets passed in
        /// here.
        /// </summary>
        static private bool CheckOffsetInteractionFilterMatches(Predicate<string> filter, string interactionType)
        {
            if (filter(interactionType.ToUpperInvariant()))
            {
                return true;
            }

            if (filter(interactionType.SplitFullInteraction()[0].Substring(GDDOFFSET.Length).Trim()))
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Returns one range per filtered offset: the base range shifted by that offset's value at
        /// this wavelength, so base [-500, 1000] with offset 1000 gives [500, 2000]. An offset
        /// without a value here leaves an empty range in its slot. With no base range or no
        /// matching offset, the list holds a single empty range, so a calibration without any
        /// offset curve has no usable range.
        /// </summary>
        private static List<DoubleRange> CalculateDispersionRangeExact(double wavelength, DispersionInteractions dispersion, Predicate<string> offsetInteractionFilter)
        {
            var rangeNoOffset = CalculateDispersionRangeNoOffset(wavelength, dispersion);
            if (rangeNoOffset.IsEmpty)
            {
                return new List<DoubleRange>() { DoubleRange.EmptyRange };
            }

            var fittingOffsets = dispersion.Offsets.Where(d => CheckOffsetInteractionFilterMatches(offsetInteractionFilter, d.Type))
                                                   .Select(d => CalculateGDDDummyPositionForWavelength(wavelength, d))
                                                   .ToList();

            if (fittingOffsets.Count == 0)
            {
                return new List<DoubleRange>() { DoubleRange.EmptyRange };
            }

            return fittingOffsets.Select(d => (double.IsNaN(d) ? DoubleRange.EmptyRange : new DoubleRange(rangeNoOffset.From + d, rangeNoOffset.To + d))).ToList();

        }

        /// <summary>
        /// Joins the per-offset ranges into one span from the lowest From to the highest To; [-500,
        /// 1000] and [500, 2000] give [-500, 2000], and any gap between non-overlapping ranges lies
        /// inside the span.
        /// </summary>
        private static DoubleRange CalculateDispersionRange(double wavelength, DispersionInteractions dispersion, Predicate<string> offsetInteractionFilter)
        {
            var exactList = CalculateDispersionRangeExact(wavelength, dispersion, offsetInteractionFilter);
            if (exactList.Count == 1)
            {
                return exactList.First();
            }
            return new DoubleRange(exactList.Min(d => d.From), exactList.Max(d => d.To));
        }



        /// <summary>
        /// Picks the base range by the same rule as CalculateMotorPositionsWithoutOffset, so both
        /// use the same calibration style for a given dispersion.
        /// </summary>
        private static DoubleRange CalculateDispersionRangeNoOffset(double wavelength, DispersionInteractions dispersion)
        {

            if (dispersion.ByWavelength.Any())
            {
                return CalculateDispersionRangeNoOffsetByWavelength(wavelength, dispersion.ByWavelength);
            }
            else
            {
                return CalculateDispersionRangeNoOffsetByMinMax(wavelength, dispersion.ByMinMax);
            }


        }

        /// <summary>
        /// The base range runs from the GDDMIN dummy curve's value to the GDDMAX dummy curve's
        /// value at the wavelength, each plus its curve Offset. A missing interaction, a missing
        /// dummy curve or a NaN value gives an empty range, and the two values are not reordered.
        /// </summary>
        private static DoubleRange CalculateDispersionRangeNoOffsetByMinMax(double wavelength, List<Interaction> minMaxInteractions)
        {
            var inrangeIter = minMaxInteractions.Where(d => d.Type.SplitFullInteraction().First() == GDDMIN).FirstOrDefault();
            var outrangeIter = minMaxInteractions.Where(d => d.Type.SplitFullInteraction().First() == GDDMAX).FirstOrDefault();
            if (inrangeIter == null || outrangeIter == null || TryGetGDDDummyCurve(inrangeIter) == null || TryGetGDDDummyCurve(outrangeIter) == null)
            {
                return DoubleRange.EmptyRange;
            }
            var minCrv = TryGetGDDDummyCurve(inrangeIter);
            var maxCrv = TryGetGDDDummyCurve(outrangeIter);

            double rangeMinim = minCrv.Points.CalculateOutputAtSpecificWavelength(wavelength) + minCrv.Offset;
            double rangeMaxim = maxCrv.Points.CalculateOutputAtSpecificWavelength(wavelength) + maxCrv.Offset;
            if (double.IsNaN(rangeMinim) || double.IsNaN(rangeMaxim))
            {
                return DoubleRange.EmptyRange;
            }

            return new DoubleRange(rangeMinim, rangeMaxim);
        }

        /// <summary>
        /// An exact wavelength match returns that curve's OutputRange unchanged. Otherwise From and
        /// To each come from findYfromX2D over the two neighbouring curves' wavelengths and their
        /// matching bounds, evaluated at the wavelength. A missing neighbour on either side gives
        /// an empty range.
        /// </summary>
        private static DoubleRange CalculateDispersionRangeNoOffsetByWavelength(double wavelength, List<Interaction> dispersionInteractions)
        {
            var exactWLCurve = dispersionInteractions.Where(d => d.InputWavelength() == wavelength).FirstOrDefault();
            if (exactWLCurve != null)
            {
                return exactWLCurve.OutputRange;
            }

            var lesserWLCurve = dispersionInteractions.LastOrDefault(d => d.InputWavelength() < wavelength);
            var greaterWLCurve = dispersionInteractions.FirstOrDefault(d => d.InputWavelength() > wavelength);
            if (lesserWLCurve == null  || greaterWLCurve == null)
            {
                return DoubleRange.EmptyRange;
            }

            double rangeMinimFromLess = EvmeVia.SpectrumAlgorithms.spectrumAlg.findYfromX2D(lesserWLCurve.InputWavelength(), greaterWLCurve.InputWavelength(), lesserWLCurve.OutputRange.From, greaterWLCurve.OutputRange.From, wavelength);
            double rangeMaximFromGreater = EvmeVia.SpectrumAlgorithms.spectrumAlg.findYfromX2D(lesserWLCurve.InputWavelength(), greaterWLCurve.InputWavelength(), lesserWLCurve.OutputRange.To, greaterWLCurve.OutputRange.To, wavelength);
            return new DoubleRange(rangeMinimFromLess, rangeMaximFromGreater);
        }

        /// <summary>
        /// Lists the presets under their user names, which are the first type segment without the
        /// GDDPRESET prefix. Each preset's OutputRange is cut down to its dummy curve's Range, or
        /// left empty when it has no dummy curve. Throws on a blank interaction.
        /// </summary>
        public List<BasicInteractionInfo> GetAvailableGDDPresetCurves(string interaction)
        {
            if(string.IsNullOrWhiteSpace(interaction))
            {
                throw new ArgumentNullException("interaction can't be empty or whitespace.");
            }
            
            var disp = this.GetDispersionInteractions(interaction).Presets.ToList();
            var ret = new List<BasicInteractionInfo>();
            
            foreach (var pset in disp)
            {
                var range = DoubleRange.EmptyRange;
                var motor = TryGetGDDDummyCurve(pset);
                if (motor != null)
                {
                    range = pset.OutputRange.FindIntersection(motor.Range);
                }

                string nameForUser = pset.Type.SplitFullInteraction().First().Substring(GDDPRESET.Length).Trim();

                var newInfo = new BasicInteractionInfo()
                {
                    Type = nameForUser,
                    BaseType = pset.Type,
                    CanMeasureBackground = false,
                    IsForIndirectUseOnly = pset.IsForIndirectUseOnly,
                    Description = pset.Description,
                    OutputRange = range
                };

                ret.Add(newInfo);

            }

            return ret;
        }


        /// <summary>
        /// Returns the stored preset GDD, plus the curve Offset, only when the dummy curve holds a
        /// point whose Input equals wavelength exactly; any other case returns NaN, with no
        /// interpolation.
        /// </summary>
        public double GetGDDPresetIfExplicitPointExists(string interaction, double wavelength, string presetName)
        {

            var pset = GetMatchingPresetInteraction(interaction, wavelength, presetName);
            if (pset == null)
            {
                return double.NaN;
            }

            var motor = TryGetGDDDummyCurve(pset);
            if (motor == null)
            {
                return double.NaN;
            }

            var cp = motor.Points.FirstOrDefault(d => d.Input == wavelength);

            if (cp == null)
            {
                return double.NaN;
            }

            return cp.Output + motor.Offset;
        }

        /// <summary>
        /// Returns the preset's GDD at wavelength. It returns NaN when the preset or its stored
        /// points are missing, or when the value lies outside the interaction's shrunk dispersion
        /// range. Outside the dummy curve's Range, the nearest stored point stands in for the
        /// curve.
        /// </summary>
        public double CalculateGDDPreset(string interaction, double wavelength, string presetName)
        {
            var pset = GetMatchingPresetInteraction(interaction, wavelength, presetName);

            if (pset == null)
            {
                return double.NaN;
            }

            var preferedOffset = CalculateGDDDummyPositionForWavelengthExtendRange(wavelength, pset);
            if (double.IsNaN(preferedOffset))
            {
                return double.NaN;
            }

            // The check uses the shrunk public range, so a preset value sitting exactly on an edge
            // of the calibrated range is refused.
            var fittingOffset = this.CalculateDispersionRange(interaction, wavelength);              
            if (!fittingOffset.IsValueInRange(preferedOffset))
            {
                return double.NaN;
            }

            return preferedOffset;
        }
        /// <summary>
        /// Finds a preset by exact, case-sensitive comparison of its stripped name with presetName;
        /// wavelength plays no part. Throws when either name is blank and returns null when nothing
        /// matches.
        /// </summary>
        private Interaction GetMatchingPresetInteraction(string interaction, double wavelength, string presetName)
        {
            if (string.IsNullOrWhiteSpace(presetName) || string.IsNullOrWhiteSpace(interaction))
            {
                throw new ArgumentNullException("interaction and presetName can't be empty or whitespace.");
            }
            var disp = this.GetDispersionInteractions(interaction).Presets.ToList();

            var pset = disp.FirstOrDefault(d => d.Type.SplitFullInteraction().First().Substring(GDDPRESET.Length).Trim() == presetName);
            
            return pset;


        }

        /// <summary>
        /// Creates the named preset, if missing, with a dummy motor curve but no points; the final
        /// true flag makes SetPresetPoint skip point addition, so the wavelength and gdd values
        /// given here are never stored.
        /// </summary>
        public void AddEmptyGDDPresetCurve(string interaction, string presetName)
        {
            double dummy = 999999;
            double skip = 88888;
            this._SavePointAsGDDPresetCurvePoint(interaction, dummy, presetName, skip, true);
        }

        public void SavePointAsGDDPresetCurvePoint(string interaction, double wavelength, string presetName, double gdd)
        {
            this._SavePointAsGDDPresetCurvePoint(interaction, wavelength, presetName, gdd);
        }

        /// <summary>
        /// Adds or updates a preset point and writes the configuration back. The preset is created
        /// in, or found again through, the conf fetched first, so the edit lands in the object
        /// later passed to SetOpticalConfiguration.
        /// </summary>
        private void _SavePointAsGDDPresetCurvePoint(string interaction, double wavelength, string presetName, double gdd, bool onlyStepsTillPointChange = false)
        {
            var conf = Injected.GetOpticalConfiguration();
            var disp = this.GetDispersionInteractions(interaction);
            var pset = this.GetMatchingPresetInteraction(interaction, wavelength, presetName);

            if (pset == null)
            {
                // A new preset is modelled on the first offset interaction and added to that
                // offset's device in conf.
                pset = CreateAndAddPresetInteraction(disp, presetName, conf);
            }
            else
            {
                pset = conf.AllInteractions.First(d => d.Type == pset.Type); //find interaction through the root
            }


            SetPresetPoint(disp, wavelength, pset, gdd, onlyStepsTillPointChange);

            Injected.SetOpticalConfiguration(conf);

        }

        /// <summary>
        /// Removes the point at exactly wavelength; a missing preset does nothing, and the
        /// configuration is saved only when a point was actually removed.
        /// </summary>
        public void ClearGDDPresetCurvePoint(string interaction, double wavelength, string presetName)
        {
            var pset = this.GetMatchingPresetInteraction(interaction, wavelength, presetName);
            var conf = Injected.GetOpticalConfiguration();
            var disp = this.GetDispersionInteractions(interaction);

            if (pset == null)
            {
                return;
            }

            pset = conf.AllInteractions.First(d => d.Type == pset.Type); //find interaction through the root

            if (ClearPresetPoint(wavelength, pset))
            {
                Injected.SetOpticalConfiguration(conf);
            }

        }

        /// <summary>
        /// Builds a preset by copying the first offset's type with its first segment replaced by
        /// "GDDPRESET " plus the name, keeping the rest of the type, and marks it for indirect use
        /// only. Throws when there is no offset interaction or when conf has no device with the
        /// offset's device index.
        /// </summary>
        private static Interaction CreateAndAddPresetInteraction(CompressorCalculator.DispersionInteractions disp, string presetInteractionName, OpticalDevicesConfiguration conf)
        {
            var offsetInteraction = disp.Offsets.First();
            var mixer = conf.OpticalDevices.First(d => d.Index == offsetInteraction.Type.CalculateDeviceIndex());

            Interaction pset;
            
            var typeStr = GDDPRESET + " " + presetInteractionName;
            var type = offsetInteraction.Type.Replace(offsetInteraction.Type.SplitFullInteraction().First(), typeStr);

            pset = new Interaction() { Type = type, IsForIndirectUseOnly = true }; //make new preset

            //just copy input iront from offset interaction
            double from = offsetInteraction.OutputRange.From;
            double to = offsetInteraction.OutputRange.To;
            // Two linear input points span the offset's OutputRange, with the same value in both
            // coordinates at each end.
            pset.InputPoints.Add(new CurvePoint(from, from, CurveFunction.Linear));
            pset.InputPoints.Add(new CurvePoint(to, to, CurveFunction.Linear));

            mixer.Interactions.Add(pset);

            return pset;
        }

        /// <summary>
        /// Ensures the preset has a dummy curve, created on the motor index found in the current
        /// calibration, then sets the GDD at wavelength. An existing point with exactly that Input
        /// is overwritten; otherwise a SplineFit point is appended. With skipActualPointAddition
        /// set, only the curve is ensured.
        /// </summary>
        private static void SetPresetPoint(CompressorCalculator.DispersionInteractions disp, double wavelength, Interaction presetInteraction, double gdd, bool skipActualPointAddition = false)
        {
            var dummyCurve = TryGetGDDDummyCurve(presetInteraction);
            
            if (dummyCurve == null)
            {
                var motorIndex = FindDummyMotorIndex(disp);
                if (motorIndex == null)
                {
                    throw new KeyNotFoundException("Could not resolve GDD Dummy motor index from current GDD calibration.");
                }
                //add dummy motor and get it
                dummyCurve = new MotorPositionCurve() { MotorIndex = motorIndex.Value };
                presetInteraction.MotorPositionCurves.Add(dummyCurve);
            }

            if (!skipActualPointAddition)
            {
                var point = dummyCurve.Points.FirstOrDefault(d => d.Input == wavelength);
                if (point == null)
                {
                    point = new CurvePoint(gdd, wavelength, CurveFunction.SplineFit);
                    dummyCurve.Points.Add(point);
                    return;
                }

                point.Output = gdd;
            }
        }

        /// <summary>
        /// Removes the dummy-curve point whose Input equals wavelength exactly; false means nothing
        /// changed and nothing needs saving.
        /// </summary>
        private static bool ClearPresetPoint(double wavelength, Interaction presetInteraction)
        {
            var dummyCurve = TryGetGDDDummyCurve(presetInteraction);

            if (dummyCurve == null)
            {
                return false;
            }

            var point = dummyCurve.Points.FirstOrDefault(d => d.Input == wavelength);
            if (point == null)
            {
                return false;
            }

            dummyCurve.Points.Remove(point);
            return true;
        }

        /// <summary>
        /// Takes the dummy motor index from the first dummy curve found, searching offsets first,
        /// then min/max curves, then by-wavelength curves; returns null when none has one.
        /// </summary>
        private static int? FindDummyMotorIndex(DispersionInteractions disp)
        {
            var curves = disp.Offsets.Select(d => TryGetGDDDummyCurve(d)).ToList();
            curves.AddRange(disp.ByMinMax.Select(d => TryGetGDDDummyCurve(d)));
            curves.AddRange(disp.ByWavelength.Select(d => TryGetGDDDummyCurve(d)));
            var curve = curves.FirstOrDefault(d => d != null);
            if (curve == null)
            {
                return null;
            }

            return curve.MotorIndex;
        }

        /// <summary>
        /// Like CalculateGDDDummyPositionForWavelength, but it tests the dummy curve's own Range
        /// instead of the interaction's OutputRange. Outside that Range it returns the Output of
        /// the point nearest in Input, so points at 700 and 900 with wavelength 1000 give the 900
        /// point's Output. A null interaction, a missing curve or a curve without points gives NaN.
        /// </summary>
        private static double CalculateGDDDummyPositionForWavelengthExtendRange(double wavelength, Interaction interactionWithGDDDummyMotor)
        {
            if (interactionWithGDDDummyMotor == null)
            {
                return double.NaN;
            }

            var gddDummy = TryGetGDDDummyCurve(interactionWithGDDDummyMotor);
            if (gddDummy == null || gddDummy.Points.Count == 0)
            {
                return double.NaN;
            }

            if (gddDummy.Range.IsValueInRange(wavelength))
            {
                return gddDummy.Points.CalculateOutputAtSpecificWavelength(wavelength) + gddDummy.Offset;
            }

            return MoreEnumerable.MinBy(gddDummy.Points, d => Math.Abs(d.Input - wavelength)).FirstOrDefault().Output;
            
        }

        /// <summary>
        /// Dummy-curve GDD of an interaction at wavelength, plus the curve Offset. It returns NaN
        /// when the interaction is null, when the wavelength lies outside the interaction's
        /// OutputRange, or when there is no dummy curve. For offset interactions this is the value
        /// added to the base GDD.
        /// </summary>
        private static double CalculateGDDDummyPositionForWavelength(double wavelength, Interaction interactionWithGDDDummyMotor)
        {
            if (interactionWithGDDDummyMotor == null)
            {
                return double.NaN;
            }

            if (!interactionWithGDDDummyMotor.OutputRange.IsValueInRange(wavelength))
            {
                return double.NaN;
            }

            var gddDummy = TryGetGDDDummyCurve(interactionWithGDDDummyMotor);
            if (gddDummy == null)
            {
                return double.NaN;
            }

            
            return gddDummy.Points.CalculateOutputAtSpecificWavelength(wavelength) + gddDummy.Offset;
        }

        /// <summary>
        /// The dummy curve is the motor curve titled "GDD Dummy" or "Dummy"; across this class its
        /// output is read as a GDD against a wavelength input, never as a physical position.
        /// </summary>
        private static MotorPositionCurve TryGetGDDDummyCurve(Interaction offsetInteraction)
        {
            return offsetInteraction.MotorPositionCurves.FirstOrDefault(d => d.MotorTitle == "GDD Dummy" || d.MotorTitle == "Dummy");
        }

        /// <summary>
        /// Interactions of one mixer for one requested interaction, sorted into four calibration
        /// roles; GetDispersionInteractions builds a fresh one on each call.
        /// </summary>
        public class DispersionInteractions
        {
            public List<Interaction> ByWavelength { get; } = new List<Interaction>();
            public List<Interaction> Offsets { get; } = new List<Interaction>();
            public List<Interaction> Presets { get; } = new List<Interaction>();
            public List<Interaction> ByMinMax { get; } = new List<Interaction>();

            public DispersionInteractions()
            {

            }

            public DispersionInteractions(IEnumerable<Interaction> byWavelength, IEnumerable<Interaction> byMinMax, IEnumerable<Interaction> offsets, IEnumerable<Interaction> presets)
            {
                this.ByWavelength.AddRange(byWavelength);
                this.ByMinMax.AddRange(byMinMax);
                this.Offsets.AddRange(offsets);
                this.Presets.AddRange(presets);
            }
        }


        /// <summary>
        /// Reads the configuration once and fills all four groups from that same object, so the
        /// groups of one call are consistent with each other.
        /// </summary>
        public DispersionInteractions GetDispersionInteractions(string interaction)
        {
            var conf = Injected.GetOpticalConfiguration();
            
            var byWavelength = GetByWavelengthCalibrationInteractions(conf, ContainingMixerIndex, interaction);
            var offsets = GetOffssetInteractions(conf, ContainingMixerIndex, interaction);
            var presets = GetPresetInteractions(conf, ContainingMixerIndex, interaction);
            var byMinMax = GetMinMaxCalibrationInteractions(conf, ContainingMixerIndex, interaction);

            return new DispersionInteractions(byWavelength, byMinMax, offsets, presets);

        }

        /// <summary>
        /// By-wavelength curves are interactions with input points whose first type segment parses,
        /// in invariant culture, to a number equal to their first input point; they are sorted by
        /// that input. A type starting "800" with first input 800 is kept; "800" with input 790, or
        /// "GDDMIN", is not.
        /// </summary>
        private static List<Interaction> GetByWavelengthCalibrationInteractions(OpticalDevicesConfiguration conf, int containingMixerIndex, string interaction)
        {
            var __byWavelength = conf.AllInteractions.Where(d => d.ParentOpticalDevice.Index == containingMixerIndex
                                                                     && d.Type.ShortenInteractionByOneRealOpticalDevice().DoesExpandedInteractionMatch(interaction)
                                                                     && d.InputPoints.Any()).OrderBy(d => d.InputPoints.First().Input).ToList();

            var byWavelength = new List<Interaction>();
            foreach (var inter in __byWavelength)
            {
                if(double.TryParse(inter.Type.SplitFullInteraction().First(), System.Globalization.NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo, out var _idx) &&
                    inter.InputPoints.First().Input == _idx)
                {
                    byWavelength.Add(inter);
                }
            }

            

            return byWavelength;
        }

        /// <summary>
        /// Prefixes and names recognised in the first segment of an interaction type.
        /// </summary>
        public static string GDDPRESET => "GDDPRESET";
        public static string GDDOFFSET => "GDDOFFSET";

        public static string GDDMIN => "GDDMIN";
        public static string GDDMAX => "GDDMAX";

        /// <summary>
        /// Offset curves have a first type segment that starts with GDDOFFSET, case-sensitive, and
        /// has something after it; this keeps the Substring(GDDOFFSET.Length) calls elsewhere in
        /// bounds.
        /// </summary>
        private static List<Interaction> GetOffssetInteractions(OpticalDevicesConfiguration conf, int containingMixerIndex, string interaction)
        {
            return conf.AllInteractions.Where
                                        (
                                            d => d.ParentOpticalDevice.Index == containingMixerIndex
                                                 && d.Type.ShortenInteractionByOneRealOpticalDevice().DoesExpandedInteractionMatch(interaction)
                                                 && d.Type.SplitFullInteraction().First().StartsWith(GDDOFFSET) && d.Type.SplitFullInteraction().First().Length > GDDOFFSET.Length
                                        )
                                       .ToList();

        }

        /// <summary>
        /// Preset curves follow the same rule with GDDPRESET.
        /// </summary>
        private static List<Interaction> GetPresetInteractions(OpticalDevicesConfiguration conf, int containingMixerIndex, string interaction)
        {
            return conf.AllInteractions.Where
                                        (
                                            d => d.ParentOpticalDevice.Index == containingMixerIndex
                                                 && d.Type.ShortenInteractionByOneRealOpticalDevice().DoesExpandedInteractionMatch(interaction)
                                                 && d.Type.SplitFullInteraction().First().StartsWith(GDDPRESET) && d.Type.SplitFullInteraction().First().Length > GDDPRESET.Length
                                        )
                                       .ToList();

        }

        /// <summary>
        /// Min/max curves need a first segment exactly equal to GDDMIN or GDDMAX.
        /// </summary>
        private static List<Interaction> GetMinMaxCalibrationInteractions(OpticalDevicesConfiguration conf, int containingMixerIndex, string interaction)
        {
            return conf.AllInteractions.Where
                                       (
                                           d => d.ParentOpticalDevice.Index == containingMixerIndex
                                                && d.Type.ShortenInteractionByOneRealOpticalDevice().DoesExpandedInteractionMatch(interaction)
                                                && (d.Type.SplitFullInteraction().First() == GDDMIN || d.Type.SplitFullInteraction().First() == GDDMAX)

                                       )
                                      .ToList();

        }
        

        /// <summary>
        /// Positions for a GDD on one calibration curve. The GDD must lie in the curve's
        /// OutputRange, and it is passed to CheckIfCanSetOutput in the Wavelength field with the
        /// curve's type as the interaction, so the curve is evaluated at the GDD value. Only the
        /// curve's own motors are kept.
        /// </summary>
        private WavelengthCalculationResult CalculateGDDFromExactFitCurve(double wavelength, double gdd, Interaction exactFitCurve)
        {
            if (!exactFitCurve.OutputRange.IsValueInRange(gdd))
            {
                return FailedGDDResult(wavelength, gdd);
            }
            var motors = exactFitCurve.MotorPositionCurves.Select(d => d.MotorIndex).ToList();
            return LeaveOnlySomeMotors(motors, Injected.CheckIfCanSetOutput(new WavelengthDataSingleInteraction() { Interaction = exactFitCurve.Type, Wavelength = gdd }));

        }

        /// <summary>
        /// Combines two neighbouring wavelength curves for one GDD. When both cover it, each common
        /// motor is evaluated on both and passed to findYfromX2D across the two wavelengths; when
        /// only one covers it, FindZFromTwoPointsIn3D builds the position. The result is a cleared
        /// copy of whichever neighbour result succeeded, holding only these computed positions.
        /// </summary>
        private WavelengthCalculationResult IterpolateGDDFromTwoInteractions(double wavelength, double gdd, Interaction min, Interaction max)
        {
            bool inMinRange = min.OutputRange.IsValueInRange(gdd);
            bool inMaxRange = max.OutputRange.IsValueInRange(gdd);

            var motorsMin = min.MotorPositionCurves.Select(d => d.MotorIndex).ToList();
            var motorsMax = max.MotorPositionCurves.Select(d => d.MotorIndex).ToList();
            var commonMotors = motorsMin.Where(d => motorsMax.Contains(d)).ToList();


            var resultMin = LeaveOnlySomeMotors(commonMotors, Injected.CheckIfCanSetOutput(new WavelengthDataSingleInteraction() { Interaction = min.Type, Wavelength = gdd }));
            var resultMax = LeaveOnlySomeMotors(commonMotors, Injected.CheckIfCanSetOutput(new WavelengthDataSingleInteraction() { Interaction = max.Type, Wavelength = gdd }));
            // The base object comes from resultMin when it succeeded and otherwise from resultMax;
            // the next check returns early if neither succeeded or if the GDD is outside both
            // ranges.
            var result = (resultMin.IsSuccess ? resultMin : resultMax).DeepCloneUsingJsonSerialization();
            result.MotorPositions.Clear();

            if (!(inMinRange || inMaxRange) || !(resultMin.IsSuccess || resultMax.IsSuccess))
            {
                return FailedGDDResult(wavelength, gdd);
            }

            if (inMinRange && inMaxRange) //simple interpolation between three points, common for some motors
            {
                foreach (var motor in commonMotors)
                {
                    double val = EvmeVia.SpectrumAlgorithms.spectrumAlg.findYfromX2D(min.InputWavelength(), max.InputWavelength(), resultMin.MotorPositions[motor].Position, resultMax.MotorPositions[motor].Position, wavelength);
                    // Equal positions on both sides are used directly in place of the findYfromX2D
                    // result.
                    if (resultMin.MotorPositions[motor].Position == resultMax.MotorPositions[motor].Position)
                    {
                        val = resultMin.MotorPositions[motor].Position;
                    }
                    result.MotorPositions.Add(motor, new MotorPositionCalculationResult(MotorPositionDecidedByEnum.FitCurve, val));
                }
                return result;
            }
            {

                var presentInMin = inMinRange ? min : max;//one curve may be perfect, other one not, choose imperfect one here
                var outOfMin = inMinRange ? max : min;

                foreach (var motor in commonMotors) //use two points and one axis so we can iterpolate other (differen) axis; use formula bellow
                {
                    // A NaN for any single motor fails the whole result with the calculation-error
                    // message.
                    var position = FindZFromTwoPointsIn3D(wavelength, gdd, presentInMin, outOfMin, motor);
                    if (double.IsNaN(position))
                    {
                        return FailedGDDCalcResult(wavelength, gdd);
                    }
                    result.MotorPositions.Add(motor, new MotorPositionCalculationResult(MotorPositionDecidedByEnum.FitCurve, position));

                }

                return result;
            }



        }

        /// <summary>
        /// Places one motor when gdd lies outside outRange. It takes outRange's end point nearest
        /// the GDD and extends the line through that point and (wavelength, gdd) to inRange's
        /// wavelength, giving source3Val. It then finds the motor there with
        /// CalculateGDDFromExactFitCurve. The line through the two resulting (wavelength, GDD,
        /// position) points is cut at X = wavelength, and its Z is returned.
        /// </summary>
        private double FindZFromTwoPointsIn3D(double wavelength, double gdd, Interaction inRange, Interaction outRange, int motorIndex)
        {
            /*
             Find plane if three points are common,
             if two of three points are common, draw line to this new interpolated point at intersection the plane
            */

            var fromLower = outRange.OutputRange.From > gdd;
            var point3 = outRange.MotorPositionCurves.First(d => d.MotorIndex == motorIndex);
            // Points are sorted by Input, so index 0 is the lowest GDD end, used when gdd lies
            // below outRange's From, and the last index is the highest end.
            var source3 = point3.Points.OrderBy(d => d.Input).ToArray()[fromLower ? 0 : point3.Points.Count - 1];


            double source3Val = EvmeVia.SpectrumAlgorithms.spectrumAlg.findYfromX2D( outRange.InputWavelength(), wavelength, source3.Input, gdd, inRange.InputWavelength() );

            var soruce3calc = CalculateGDDFromExactFitCurve(inRange.InputWavelength(), source3Val, inRange);
            // NaN when inRange cannot place this motor at source3Val, for example when source3Val
            // lies outside inRange's OutputRange.
            if (!soruce3calc.IsSuccess || !soruce3calc.MotorPositions.Any(d => d.Key == motorIndex))
            {
                return double.NaN;
            }
                        
            // Point A sits at outRange's wavelength with the end GDD and its position including
            // the curve Offset; point B sits at inRange's wavelength with source3Val and the
            // position found there.
            var pointA = new Point3d(outRange.InputWavelength(), source3.Input, source3.Output + point3.Offset);
            var pointB = new Point3d(inRange.InputWavelength(), source3Val, soruce3calc.MotorPositions[motorIndex].Position);

            var line = new Line3d(pointA, pointB);

            // All three points share X = wavelength, so the plane is X = wavelength and its
            // crossing with the line is the point at the requested wavelength.
            var p1 = new Point3d(wavelength, 0, 0);
            var p2 = new Point3d(wavelength, 1, 0);
            var p3 = new Point3d(wavelength, 0, 1);

            var plane = new Plane3d(p1, p2, p3);

            // The cast gives null when IntersectionWith returns anything other than a Point3d, and
            // NaN is returned in that case.
            var inter = line.IntersectionWith(plane) as Point3d;
            if (inter == null)
            {
                return double.NaN;
            }
            else
            {
                return inter.Z;
            }

        }

        [Obsolete("this kind of interpolation does not make sense", true)]
        private static double DoFancyPlaneInterpolation(double wavelength, double gdd, Interaction inRange, Interaction outRange, WavelengthCalculationResult inRangeResult, int motorIndex)
        {
            var fromLower = outRange.OutputRange.From > gdd;
            var motor = outRange.MotorPositionCurves.First(d => d.MotorIndex == motorIndex);
            var motorPointsSorted = motor.Points.OrderBy(d => d.Input).ToArray();
            int minField = fromLower ? 0 : motor.Points.Count - 1;
            int maxField = fromLower ? 1 : motor.Points.Count - 2;

            var point1 = new Point3(inRange.InputWavelength().ToFloat(), inRangeResult.Output.ToFloat(), ((CalibrationCurvePointCalculationResult)inRangeResult.MotorPositions[motorIndex]).Position.ToFloat());
            var point2 = new Point3(outRange.InputWavelength().ToFloat(), motorPointsSorted[minField].Input.ToFloat(), (motorPointsSorted[minField].Output + motor.Offset).ToFloat());
            var point3 = new Point3(outRange.InputWavelength().ToFloat(), motorPointsSorted[maxField].Input.ToFloat(), (motorPointsSorted[maxField].Output + motor.Offset).ToFloat());

            var plane = Plane.FromPoints(point1, point2, point3);

            return (-1 * (plane.Offset + plane.A * wavelength + plane.B * gdd) / plane.C);


        }

        /// <summary>
        /// Returns the JSON deep clone of r with MotorPositions rebuilt from only those entries of
        /// r whose key is in motors. The kept MotorPositionCalculationResult objects are taken from
        /// r's own entries, and the other fields come from the clone.
        /// </summary>
        private static WavelengthCalculationResult LeaveOnlySomeMotors(List<int> motors, WavelengthCalculationResult r)
        {
            var result = r.MotorPositions.Where(d => motors.Contains(d.Key)).ToList();
            var ret = r.DeepCloneUsingJsonSerialization();
            ret.MotorPositions.Clear();
            foreach (var ok in result)
            {
                ret.MotorPositions.Add(ok.Key, ok.Value);
            }
            return ret;
        }
    }
}

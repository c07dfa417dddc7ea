/*
 * Lets a user correct the curves of an Interaction against wavelengths they actually observe, and
 * regrid those curves at a constant step. The constructor picks the motor curves that may be
 * edited and binds the commands. The commands call FixCurrentOutput and ask OutputControl to step
 * to the next or previous point. LastWavelength, LastWavelengthAfterFixage and LastRealWavelength
 * carry progress from one fix to the next, starting at -1 to mean nothing recorded yet. IsFinished
 * is raised once no point lies beyond the last wavelength fixed. Edits go to the live curves of
 * Target; a JSON deep clone is only used to test which motors qualify.
 */
using Garlic;
using Mint.OpticalSystem;
using MoreLinq;
using PostSharp.Patterns.Xaml;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Utils;

namespace Garlic
{


    [DependencyObject]
    public class WavelengthFixer : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        private bool _ChangeInputOutputRelationship;
        /// <summary>
        /// Chooses the branch of FixCurrentOutput: true rewrites Output values of
        /// Target.InputPoints, false moves the Input of motor curve points. A real change also
        /// starts a forward move that is not awaited, so the notification can be raised before that
        /// move ends.
        /// </summary>
        public bool ChangeInputOutputRelationship
        {
            get { return _ChangeInputOutputRelationship; }
            set
            {
                if (ChangeInputOutputRelationship == value)
                    return;

                _ChangeInputOutputRelationship = value;

                MoveToNextPreviousPointAsync(isDirectionForward: true);
                OnPropertyChanged();
            }
        }
        public Interaction Target { get; }

        /// <summary>
        /// Filled once in the constructor; later edits change points inside these curves but never
        /// which curves are listed.
        /// </summary>
        private List<MotorPositionCurve> CurvesThatApply { get; } = new List<MotorPositionCurve>();

        public OutputControlViewModel OutputControl { get; }

        public WavelengthFixer(Interaction target, OutputControlViewModel outputControl)
        {
            Target = target;
            OutputControl = outputControl;

            // Filtering has to happen before the respace bounds below, which read PointsThatApply.
            CurvesThatApply.AddRange(GetCurvesThatApplyForModification(Target));
            // The command properties have private setters and are not assigned anywhere else in
            // this class, so they stay null until this call fills them.
            PostSharpCommandBinder.BindCommands(this);

            // With fewer than two applicable points the respace bounds keep their default 0.
            if (PointsThatApply.Count < 2)
                return;

            RespaceFrom = PointsThatApply.Min(x => x.Input);
            RespaceTo = PointsThatApply.Max(x => x.Input);
        }


        /// <summary>
        /// -1 marks that no wavelength has been fixed yet; the false branch of FixCurrentOutput
        /// tests LastWavelengthAfterFixage against this value.
        /// </summary>
        private double lastWavelength = -1;
        public double LastWavelength
        {
            get { return lastWavelength; }
            private set
            {
                if (lastWavelength == value)
                    return;

                lastWavelength = value;

                OnPropertyChanged();
            }
        }

        private double lastWavelengthAfterFixage = -1;
        public double LastWavelengthAfterFixage
        {
            get { return lastWavelengthAfterFixage; }
            private set
            {
                if (lastWavelengthAfterFixage == value)
                    return;

                lastWavelengthAfterFixage = value;

                OnPropertyChanged();
            }
        }

        private double lastRealWavelength = -1;
        public double LastRealWavelength
        {
            get { return lastRealWavelength; }
            private set
            {
                if (lastRealWavelength == value)
                    return;

                lastRealWavelength = value;

                OnPropertyChanged();
            }
        }


        private CancellationTokenSource cancelSettingWavelength;
        private CancellationTokenSource CancelSettingWavelength
        {
            get { return cancelSettingWavelength; }
            set
            {
                if (Equals(cancelSettingWavelength, value))
                    return;

                cancelSettingWavelength = value;

                OnPropertyChanged();
            }
        }

        [ApplicationInsightsWeaver.IgnoreTelemetry]
        public async Task MoveToNextPreviousPointAsync(bool isDirectionForward)
        {
            // The position step itself is done by OutputControl, seeded with the current
            // ObservedWavelength; skipMovingToRelevantPoint and isAutomaticRepeatEvent are passed
            // through unchanged.
            await OutputControl.SetCurrentNearestObservedWavelength(ObservedWavelength, isAutomaticRepeatEvent: true, skipMovingToRelevantPoint: true, isDirectionForward: isDirectionForward);
        }

        [PostSharpCommand]
        public ICommand MoveToNextPointCommand { get; private set; }
        public void MoveToNextPoint()
        {
            // Started without awaiting, so the command returns before the move completes.
            MoveToNextPreviousPointAsync(isDirectionForward: true);
        }


        [PostSharpCommand]
        public ICommand MoveToPreviousPointCommand { get; private set; }
        public void MoveToPreviousPoint()
        {
            MoveToNextPreviousPointAsync(isDirectionForward: false);
        }

        /// <summary>
        /// Rebuilt from the curves on every read, so it always reflects the latest edits, at the
        /// cost of a full pass per access.
        /// </summary>
        private List<CurvePoint> PointsThatApply { get { return CurvesThatApply.SelectMany(x => GetPointsThatApplyForModification(x)).ToList(); } }

        private bool isFinished;
        public bool IsFinished
        {
            get { return isFinished; }
            private set
            {
                if (isFinished == value)
                    return;

                isFinished = value;

                OnPropertyChanged();
            }
        }


        private double _ObservedWavelength;
        public double ObservedWavelength
        {
            get { return _ObservedWavelength; }
            set
            {
                if (_ObservedWavelength == value)
                    return;

                _ObservedWavelength = value;

                OnPropertyChanged();
            }
        }

        [PostSharpCommand]
        public ICommand FixCurrentOutputWithObeservedWavelengthCommand { get; private set; }
        public void FixCurrentOutputWithObeservedWavelength()
        {
            FixCurrentOutput(ObservedWavelength);
        }


        [PostSharpCommand]
        public ICommand FixCurrentOutputWithObeservedWavelengthAndAdvanceCommand { get; private set; }
        public void FixCurrentOutputWithObeservedWavelengthAndAdvance()
        {
            FixCurrentOutput(ObservedWavelength);
            // The fix is applied first, then a forward move is started without awaiting it.
            MoveToNextPreviousPointAsync(isDirectionForward: true);
        }

        [ApplicationInsightsWeaver.IgnoreTelemetry]
        public void FixCurrentOutput(double realWavelength)
        {
            if (ChangeInputOutputRelationship)
            {
                LastRealWavelength = realWavelength;

                // Takes the first point in list order whose Output lies strictly between
                // LastWavelength and realWavelength, not the nearest one. E.g. LastWavelength -1,
                // outputs 500, 510, 520 and a fix at 505: 500 becomes 505 and LastWavelength
                // becomes 505; a later fix at 512 then picks 510.
                var pointToFix =
                    Target.InputPoints
                        .Where(x => x.Output < realWavelength && x.Output > LastWavelength)
                        .FirstOrDefault();

                // When no point falls in that gap, LastWavelength stays as it was and only
                // LastRealWavelength moves.
                if (pointToFix != null)
                {
                    pointToFix.Output = realWavelength;
                    LastRealWavelength = realWavelength;
                    LastWavelengthAfterFixage = realWavelength;
                    LastWavelength = realWavelength;

                    // A value outside OutputRange is stored in a new point built from
                    // realWavelength and the old point's Input and Function. It takes the old
                    // point's list index, and the explicit range is widened on the exceeded side.
                    if (realWavelength > Target.OutputRange.To || realWavelength < Target.OutputRange.From)
                    {
                        var newPoint = new CurvePoint(realWavelength, pointToFix.Input, pointToFix.Function);

                        Target.InputPoints.Insert(Target.InputPoints.IndexOf(pointToFix), newPoint);

                        Target.InputPoints.Remove(pointToFix);

                        if (realWavelength > Target.OutputRange.To)
                        {
                            Target.ExplicitOutputRange = new Mint.Abstractions.Generic.DoubleRange(Target.ExplicitOutputRange.From, realWavelength);
                        }
                        if (realWavelength < Target.OutputRange.From)
                        {
                            Target.ExplicitOutputRange = new Mint.Abstractions.Generic.DoubleRange(realWavelength, Target.ExplicitOutputRange.To);
                        }
                    }
                }

                // Finished once no input point has an Output above the wavelength just fixed.
                if (Target.InputPoints.Select(x => x.Output)
                   .Where(wl => wl > LastWavelength)
                   .ToList().Count == 0)
                {
                    IsFinished = true;

                    return;
                }
            }
            else
            {
                LastRealWavelength = realWavelength;

                // The first call only records a baseline. Each later call moves the point found at
                // the previous fix to the new reading. E.g. readings 500 then 502: the point with
                // Input within 0.01 of 500 gets Input 502, or a new point is added.
                if (LastWavelengthAfterFixage != -1)
                    CurvesThatApply.ForEach(x => FixPointPositionOrInsertNew(LastWavelengthAfterFixage, realWavelength, x));

                LastWavelengthAfterFixage = realWavelength;
                LastWavelength = realWavelength;

                // Finished once no applicable point has an Input above the last fix.
                if (PointsThatApply.Select(x => x.Input)
                    .Where(wl => wl > LastWavelength)
                    .ToList().Count == 0)
                {
                    IsFinished = true;
                }
            }
        }

        private double _ConstantSpacingStepSize = 20;
        public double ConstantSpacingStepSize
        {
            get { return _ConstantSpacingStepSize; }
            set
            {
                if (_ConstantSpacingStepSize == value)
                    return;

                _ConstantSpacingStepSize = value;

                OnPropertyChanged();
            }
        }


        private double _RespaceFrom;
        public double RespaceFrom
        {
            get { return _RespaceFrom; }
            set
            {
                if (RespaceFrom == value)
                    return;

                // A value outside the min..max Input of applicable points is dropped without
                // error. The notification is still raised so a bound view reads back the kept
                // value.
                if (value < PointsThatApply.Min(x => x.Input) || value > PointsThatApply.Max(x => x.Input))
                {

                }
                else
                    _RespaceFrom = value;

                OnPropertyChanged();
            }
        }

        private double _RespaceTo;
        public double RespaceTo
        {
            get { return _RespaceTo; }
            set
            {
                if (RespaceTo == value)
                    return;

                if (value < PointsThatApply.Min(x => x.Input) || value > PointsThatApply.Max(x => x.Input))
                {

                }
                else
                    _RespaceTo = value;

                OnPropertyChanged();
            }
        }

        [PostSharpCommand]
        public ICommand RespaceAndEvenAllPointsCommand { get; private set; }
        public void RespaceAndEvenAllPoints()
        {
            if (PointsThatApply.Count == 0)
                return;

            // A zero or negative step would never let the grid loop end.
            if (ConstantSpacingStepSize <= 0)
                return;

            var from = RespaceFrom;
            var to = RespaceTo;


            var wls = new List<double>();
            // Builds the grid from from up to but not including to, then adds to itself. E.g. 400
            // to 450 step 20 gives 400, 420, 440, 450, leaving a last gap of 10. If from is not
            // below to, the grid holds only to.
            for (var i = from; i < to; i += ConstantSpacingStepSize)
            {
                wls.Add(i);

                AddPointOnWavelengthIfMissing(i);
            }

            wls.Add(to);
            AddPointOnWavelengthIfMissing(to);

            // Missing grid points are added before off-grid points are removed, so the removal
            // pass sees the full grid.
            RemovePointsNotOnWavelength(wls, new Mint.Abstractions.Generic.DoubleRange(from, to));
        }


        private void AddPointOnWavelengthIfMissing(double wl)
        {
            foreach (var curve in CurvesThatApply)
            {
                // Checks every point of the curve, including near-duplicate ones that the removal
                // pass does not consider.
                if (curve.Points.FirstOrDefault(x => x.Input.IsEqualWithThreshold(wl)) == null)
                {
                    // Passing wl for both arguments places the new point at wl with the output
                    // computed there.
                    AddNewPoint(wl, wl, curve);
                }
            }
        }

        private void RemovePointsNotOnWavelength(List<double> wls, Mint.Abstractions.Generic.DoubleRange inRange)
        {
            foreach (var curve in CurvesThatApply)
            {
                var points = GetPointsThatApplyForModification(curve);

                var elementsToRemove = new List<CurvePoint>();

                // Grid membership here uses the same threshold as adding.
                elementsToRemove.AddRange(points.Where(x => inRange.IsValueInRange(x.Input) && !wls.Any(wl => x.Input.IsEqualWithThreshold(wl))));

                // Only applicable points inside the respace range are candidates; points outside
                // it and excluded near-duplicates stay.
                elementsToRemove.ForEach(x => curve.Points.Remove(x));
            }
        }

        private static void FixPointPositionOrInsertNew(double oldWavelength, double realWavelength, MotorPositionCurve curve)
        {
            // Matches on Input within an absolute 0.01, among applicable points only.
            var thisPoint = GetPointsThatApplyForModification(curve).FirstOrDefault(x => Math.Abs(x.Input - oldWavelength) < 0.01);

            if (thisPoint == null)
            {
                AddNewPoint(oldWavelength, realWavelength, curve);
            }
            else
                thisPoint.Input = realWavelength;
        }

        private static void AddNewPoint(double oldWavelength, double realWavelength, MotorPositionCurve curve)
        {
            // The output is computed at the old wavelength from all curve points, but the point is
            // stored at realWavelength, which carries that output over to the corrected position.
            var thisPosition = CurvePointHelpers.CalculateOutputAtSpecificWavelength(oldWavelength, curve.Points);
            // Picks the Function used by most applicable points, and the first group met on a tie.
            // First() needs at least one applicable point; curves come from CurvesThatApply, which
            // kept only curves that had such points when filtered.
            var mostCommonFunction = GetPointsThatApplyForModification(curve)
                    .GroupBy(x => x.Function).MaxBy(x => x.Count()).First().Key;

            var newPoint = new CurvePoint(thisPosition, realWavelength, mostCommonFunction);

            // Appended at the end of Points, not in Input order.
            curve.Points.Add(newPoint);
        }

        private static List<MotorPositionCurve> GetCurvesThatApplyForModification(Interaction interaction)
        {
            // The clone is simplified and tested so that Target's own curves are not changed by
            // the check.
            var cloneEditableCurves = JsonSerializationHelpers.DeepCloneUsingJsonSerialization(interaction);

            cloneEditableCurves.MotorPositionCurves.ForEach(x => x.MaybeSimplifyPointsCurve(isForceSimplify: true));

            // A motor qualifies only when its simplified clone reports no problems converting to
            // wavelength range positions.
            var validMotors = cloneEditableCurves.MotorPositionCurves
                .Where(x => x.CheckIfCanBeConvertedToWavelengthRangePositons().Count == 0)
                .Select(x => x.MotorIndex);

            // The curves returned are Target's own instances, matched by MotorIndex, and edits
            // made later go straight into Target.
            return interaction.MotorPositionCurves.Where(x => validMotors.Contains(x.MotorIndex)).Where(x => GetPointsThatApplyForModification(x).Count > 0).ToList();
        }

        private static List<CurvePoint> GetPointsThatApplyForModification(MotorPositionCurve curve)
        {
            // Sorting is only used to find neighbours; the result keeps the curve's own point
            // order.
            var points = curve.Points.OrderBy(x => x.Input).ToList();

            var diffs = new List<double>();

            for (var i = 1; i < points.Count; i++)
            {
                diffs.Add(points[i].Input - points[i - 1].Input);
            }

            var straightCurveRanges = new List<CurvePoint>();

            for (var i = 0; i < diffs.Count; i++)
            {
                // Both points of any adjacent pair closer than 0.002 in Input are excluded. E.g.
                // inputs 500, 500.001, 510 give gaps 0.001 and 9.999, so only 510 remains.
                if (diffs[i] < 0.002)
                {
                    straightCurveRanges.Add(points[i]);
                    straightCurveRanges.Add(points[i + 1]);
                }
            }

            // Removing from a copy leaves curve.Points untouched. A point listed in two close
            // pairs is removed once, and the second removal finds nothing.
            var filteredPoints = new List<CurvePoint>(curve.Points);

            foreach (var element in straightCurveRanges)
            {
                filteredPoints.Remove(element);
            }

            return filteredPoints;
        }
    }
}

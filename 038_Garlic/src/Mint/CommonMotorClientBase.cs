/*
 * Keeps one motor's client-side state and holds three positions consistent: steps, units derived
 * linearly from steps, and super units derived from units by SuperUnitsCalculator. A public setter
 * validates and converts its input, writes the underscore members, and then calls a SetMotor...
 * hook. The underscore members store the value and raise PropertyChanged, plus notices for
 * dependent computed properties. Derived classes implement or override the hooks to send changes,
 * and use the underscore members and protected setters to apply reported values without sending
 * anything. Hooks that have a default body only report telemetry. GetRepresentationalState copies
 * everything into a MotorData snapshot.
 */
using ApplicationInsightsWeaver;
using Microsoft.ApplicationInsights.DataContracts;
using Mint.Abstractions;
using Mint.Abstractions.Generic;
using Mint.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Utils;

namespace Mint
{
    /// <summary>
    /// A motor's state and its three scales: steps (0 to MaximalPosition), units
    /// (steps / Factor + Affix) and super units (the SuperUnitsCalculator expression of the units).
    /// The members starting with an underscore change a value and notify without sending
    /// anything; the public setters also hand the change to the matching SetMotor... step.
    /// </summary>
    public abstract class CommonMotorClientBase : INotifyPropertyChanged
    {
        private int requiredAccessLevel;
        private int targetPosition;
        private double targetPositionInUnits;
        private double targetPositionInSuperUnits;
        private int actualPosition;
        private double actualPositionInUnits;
        private int acceleration;
        private string title = "";
        private string longTitle = "";
        private bool isLeftSwitchPressed;
        private bool isRightSwitchPressed;
        private bool ignoreLeftSwitch;
        private bool ignoreRightSwitch;
        private int current;
        private int maximalVelocity;
        private int minimalVelocity;
        private string unitName = "";
        private double affix;
        /// <summary>
        /// Starts at 1 so units equal steps before a factor is set. At 0 the conversions divide by
        /// zero, giving infinity, or NaN for zero steps.
        /// </summary>
        private double factor = 1;
        private int zeroOffset;
        private int maximalPosition;
        private int stepDivision;
        private bool reverseDirection;
        private int backlashCompensationSize;
        private bool useTwoSidedBacklashCompensation;
        private bool isHoming;
        private bool isFrozen;
        private bool resetOnLaunch;
        private double forbiddenRangesGeneratorMargin;
        /// <summary>
        /// True until a derived class reports otherwise through the protected setter.
        /// </summary>
        private bool isAvailable = true;

        protected CommonMotorClientBase(int index)
        {
            Index = index;
        }

        public int Index { get; }

        public FullyObservableCollection<NamedMotorPosition> NamedPositions { get; } = new FullyObservableCollection<NamedMotorPosition>();

        public FullyObservableCollection<ForbiddenMotorPositionRange> ForbiddenRanges { get; } = new FullyObservableCollection<ForbiddenMotorPositionRange>();

        /// <summary>
        /// Owned by this motor for its whole lifetime; snapshots get a separate copy of its
        /// parameters.
        /// </summary>
        public MotorSuperUnits SuperUnitsCalculator { get; } = new MotorSuperUnits();

        #region Positions and moves

        protected int _targetPosition
        {
            get { return targetPosition; }
            set
            {
                // The public name is passed explicitly, because CallerMemberName would report the
                // underscore member. The dependent notices follow only a real change, since
                // TargetPositionByRelative, TargetNamedPosition and IsMoving all read this value.
                if (!SetField(ref targetPosition, value, nameof(TargetPosition)))
                    return;
                OnPropertyChanged(nameof(TargetPositionByRelative));
                OnPropertyChanged(nameof(TargetNamedPosition));
                OnPropertyChanged(nameof(IsMoving));
            }
        }

        protected double _targetPositionInUnits
        {
            get { return targetPositionInUnits; }
            // Stores the value without touching steps; callers keep the three targets consistent
            // themselves.
            set { SetField(ref targetPositionInUnits, value, nameof(TargetPositionInUnits)); }
        }

        protected double _targetPositionInSuperUnits
        {
            get { return targetPositionInSuperUnits; }
            set { SetField(ref targetPositionInSuperUnits, value, nameof(TargetPositionInSuperUnits)); }
        }

        /// <summary>
        /// A target outside 0..MaximalPosition throws ArgumentOutOfRangeException and nothing is
        /// sent. The same target is sent again when assigned again.
        /// </summary>
        public int TargetPosition
        {
            get { return _targetPosition; }
            set
            {
                // Validation comes before every write, so a rejected value leaves all three
                // targets and the device untouched.
                ThrowIfStepsOutOfRange(value);
                // Example: Factor 100, Affix 5 and 250 steps give 250 / 100 + 5 = 7.5 units.
                var units = ConvertStepsToUnitsNoRangeCheck(value);
                _targetPositionInUnits = units;
                _targetPositionInSuperUnits = SuperUnitsCalculator.CalculatePositionInSuperUnits(units);
                // Units and super units are stored before the steps, so handlers of the
                // TargetPosition notice already read matching values.
                _targetPosition = value;
                // Called even when the target is unchanged, which is why assigning the same value
                // resends it.
                SetMotorTargetPosition();
            }
        }

        /// <summary>
        /// A position that does not round to steps within 0..MaximalPosition throws
        /// ArgumentOutOfRangeException and nothing is sent.
        /// </summary>
        public double TargetPositionInUnits
        {
            get { return _targetPositionInUnits; }
            set
            {
                // Rounds to whole steps. With Factor 100 and Affix 5, 7.504 units give (7.504 - 5)
                // * 100 = 250.4, so 250 steps. The stored units keep 7.504, so units and steps may
                // disagree by under half a step.
                var steps = ConvertUnitsToSteps(value);
                if (double.IsNaN(steps))
                    throw new ArgumentOutOfRangeException(nameof(value), value, $"Motor {Index} can't go to {value} {UnitName}: the range is {MinimalPositionInUnits} to {MaximalPositionInUnits}.");
                _targetPositionInSuperUnits = SuperUnitsCalculator.CalculatePositionInSuperUnits(value);
                _targetPositionInUnits = value;
                // The cast is exact, because ConvertUnitsToSteps returns a whole number within
                // 0..MaximalPosition whenever it is not NaN.
                _targetPosition = (int)steps;
                SetMotorTargetPositionInUnits();
            }
        }

        /// <summary>
        /// A value with no matching position in units within the motor's range throws
        /// ArgumentOutOfRangeException and nothing is sent.
        /// </summary>
        public double TargetPositionInSuperUnits
        {
            get { return _targetPositionInSuperUnits; }
            set
            {
                // The inverse search returns the lowest matching units in the motor's range, so an
                // expression with several solutions always resolves to the lowest.
                var units = ConvertSuperUnitsToUnits(value);
                if (double.IsNaN(units))
                    throw new ArgumentOutOfRangeException(nameof(value), value, $"Motor {Index} has no position in units for {value} {SuperUnitsCalculator.UnitName}.");
                // The requested super units are kept as given, not recomputed from the rounded
                // steps.
                _targetPositionInSuperUnits = value;
                _targetPositionInUnits = units;
                _targetPosition = (int)ConvertUnitsToSteps(units);
                SetMotorTargetPositionInSuperUnits();
            }
        }

        /// <summary>
        /// Reads as TargetPosition. Assigning sends only the difference to the current target, so
        /// "+= 10" moves ten steps further; the local target waits for the device's answer.
        /// </summary>
        public int TargetPositionByRelative
        {
            get { return TargetPosition; }
            set
            {
                // The range check applies to the new absolute target, not to the difference.
                ThrowIfStepsOutOfRange(value);
                // Example: with target 100, assigning 110 sends +10, and the local target stays
                // 100 for now.
                SetMotorTargetPositionRelative(value - TargetPosition);
            }
        }

        /// <summary>
        /// The named position at the current target, or null. Assigning moves to its Position.
        /// </summary>
        public NamedMotorPosition TargetNamedPosition
        {
            // Linear search; when several named positions share the target, the first in the list
            // wins.
            get { return NamedPositions.FirstOrDefault(d => d.Position == TargetPosition); }
            // Goes through TargetPosition, so the range check and sending apply; a null value
            // throws NullReferenceException.
            set { TargetPosition = value.Position; }
        }

        public int ActualPosition
        {
            get { return actualPosition; }
            // Only a derived class applying device reports sets this, and each change also
            // refreshes IsMoving.
            protected set
            {
                if (SetField(ref actualPosition, value))
                    OnPropertyChanged(nameof(IsMoving));
            }
        }

        public double ActualPositionInUnits
        {
            get { return actualPositionInUnits; }
            protected set { SetField(ref actualPositionInUnits, value); }
        }

        public bool IsHoming
        {
            get { return isHoming; }
            protected set
            {
                if (SetField(ref isHoming, value))
                    OnPropertyChanged(nameof(IsMoving));
            }
        }

        public bool IsLeftSwitchPressed
        {
            get { return isLeftSwitchPressed; }
            protected set
            {
                if (SetField(ref isLeftSwitchPressed, value))
                    OnPropertyChanged(nameof(IsMoving));
            }
        }

        public bool IsRightSwitchPressed
        {
            get { return isRightSwitchPressed; }
            protected set
            {
                if (SetField(ref isRightSwitchPressed, value))
                    OnPropertyChanged(nameof(IsMoving));
            }
        }

        public bool IgnoreLeftSwitch
        {
            get { return ignoreLeftSwitch; }
            protected set
            {
                if (SetField(ref ignoreLeftSwitch, value))
                    OnPropertyChanged(nameof(IsMoving));
            }
        }

        public bool IgnoreRightSwitch
        {
            get { return ignoreRightSwitch; }
            protected set
            {
                if (SetField(ref ignoreRightSwitch, value))
                    OnPropertyChanged(nameof(IsMoving));
            }
        }

        /// <summary>
        /// Homing, or away from the target while no pressed limit switch blocks the way to it (the
        /// left switch bounds the low-steps end, the right one the high end).
        /// </summary>
        public bool IsMoving
        {
            get
            {
                if (IsHoming)
                    return true;
                // Equal positions end the check before any switch state is read.
                if (ActualPosition == TargetPosition)
                    return false;
                // Example: actual 500, target 300, and the left switch pressed and not ignored.
                // The move towards fewer steps is blocked, so the result is false; with target
                // 700, only the right switch decides.
                var blockedLeft = TargetPosition < ActualPosition && IsLeftSwitchPressed && !IgnoreLeftSwitch;
                var blockedRight = TargetPosition > ActualPosition && IsRightSwitchPressed && !IgnoreRightSwitch;
                return !blockedLeft && !blockedRight;
            }
        }

        public bool IsAvailable
        {
            get { return isAvailable; }
            protected set { SetField(ref isAvailable, value); }
        }

        /// <summary>
        /// These only forward to the abstract hooks and change no local state, so IsHoming waits
        /// for a derived class to report it.
        /// </summary>
        public void StartHoming()
        {
            StartMotorHoming();
        }

        public void StopHoming()
        {
            StopMotorHoming();
        }

        public void StopMoving()
        {
            StopMotorMoving();
        }

        #endregion

        #region Settings

        protected string _title
        {
            get { return title; }
            set { SetField(ref title, value, nameof(Title)); }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                // An unchanged value returns early, so unlike the targets, a repeated assignment
                // sends nothing.
                if (string.Equals(_title, value, StringComparison.Ordinal))
                    return;
                _title = value;
                SetMotorTitle();
            }
        }

        protected string _longTitle
        {
            get { return longTitle; }
            set { SetField(ref longTitle, value, nameof(LongTitle)); }
        }

        public string LongTitle
        {
            get { return _longTitle; }
            set
            {
                if (string.Equals(_longTitle, value, StringComparison.Ordinal))
                    return;
                _longTitle = value;
                SetMotorLongTitle();
            }
        }

        protected int _RequiredAccessLevel
        {
            get { return requiredAccessLevel; }
            set { SetField(ref requiredAccessLevel, value, nameof(RequiredAccessLevel)); }
        }

        public int RequiredAccessLevel
        {
            get { return _RequiredAccessLevel; }
            set
            {
                if (_RequiredAccessLevel == value)
                    return;
                _RequiredAccessLevel = value;
                SetMotorRequiredAccessLevel();
            }
        }

        protected bool _ResetOnLaunch
        {
            get { return resetOnLaunch; }
            // Notifies under the public name ResetMotorOnLaunch, which differs from this member's
            // name.
            set { SetField(ref resetOnLaunch, value, nameof(ResetMotorOnLaunch)); }
        }

        public bool ResetMotorOnLaunch
        {
            get { return _ResetOnLaunch; }
            set
            {
                if (_ResetOnLaunch == value)
                    return;
                _ResetOnLaunch = value;
                SetMotorResetOnLaunch();
            }
        }

        protected double _ForbiddenRangesGeneratorMargin
        {
            get { return forbiddenRangesGeneratorMargin; }
            set { SetField(ref forbiddenRangesGeneratorMargin, value, nameof(ForbiddenRangesGeneratorMargin)); }
        }

        public double ForbiddenRangesGeneratorMargin
        {
            get { return _ForbiddenRangesGeneratorMargin; }
            set
            {
                // Double Equals treats NaN as equal to NaN, so assigning NaN a second time sends
                // nothing.
                if (_ForbiddenRangesGeneratorMargin.Equals(value))
                    return;
                _ForbiddenRangesGeneratorMargin = value;
                SetForbiddenRangesGeneratorMargin();
            }
        }

        protected bool _isFrozen
        {
            get { return isFrozen; }
            set { SetField(ref isFrozen, value, nameof(IsFrozen)); }
        }

        public bool IsFrozen
        {
            get { return _isFrozen; }
            set
            {
                if (_isFrozen == value)
                    return;
                _isFrozen = value;
                SetMotorIsFrozen();
            }
        }

        protected int _zeroOffset
        {
            get { return zeroOffset; }
            set { SetField(ref zeroOffset, value, nameof(ZeroOffset)); }
        }

        public int ZeroOffset
        {
            get { return _zeroOffset; }
            set
            {
                if (_zeroOffset == value)
                    return;
                _zeroOffset = value;
                SetMotorZeroOffset();
            }
        }

        protected int _maximalPosition
        {
            get { return maximalPosition; }
            set
            {
                if (!SetField(ref maximalPosition, value, nameof(MaximalPosition)))
                    return;
                // MinimalPositionInUnits and MaximalPositionInUnits are computed from
                // MaximalPosition, Affix and Factor, so each of these three raises both.
                OnPropertyChanged(nameof(MinimalPositionInUnits));
                OnPropertyChanged(nameof(MaximalPositionInUnits));
            }
        }

        public int MaximalPosition
        {
            get { return _maximalPosition; }
            set
            {
                if (_maximalPosition == value)
                    return;
                _maximalPosition = value;
                SetMotorMaximalPosition();
            }
        }

        protected int _stepDivision
        {
            get { return stepDivision; }
            set { SetField(ref stepDivision, value, nameof(StepDivision)); }
        }

        /// <summary>
        /// Read-only in public; only a derived class sets it, through _stepDivision, and no hook
        /// sends it.
        /// </summary>
        public int StepDivision => _stepDivision;

        protected string _unitName
        {
            get { return unitName; }
            set { SetField(ref unitName, value, nameof(UnitName)); }
        }

        public string UnitName
        {
            get { return _unitName; }
            set
            {
                if (string.Equals(_unitName, value, StringComparison.Ordinal))
                    return;
                _unitName = value;
                SetMotorUnitName();
            }
        }

        protected double _affix
        {
            get { return affix; }
            set
            {
                if (!SetField(ref affix, value, nameof(Affix)))
                    return;
                OnPropertyChanged(nameof(MinimalPositionInUnits));
                OnPropertyChanged(nameof(MaximalPositionInUnits));
            }
        }

        public double Affix
        {
            get { return _affix; }
            set
            {
                if (_affix.Equals(value))
                    return;
                _affix = value;
                SetMotorAffix();
            }
        }

        protected double _factor
        {
            get { return factor; }
            set
            {
                if (!SetField(ref factor, value, nameof(Factor)))
                    return;
                OnPropertyChanged(nameof(MinimalPositionInUnits));
                OnPropertyChanged(nameof(MaximalPositionInUnits));
            }
        }

        public double Factor
        {
            get { return _factor; }
            set
            {
                if (_factor.Equals(value))
                    return;
                _factor = value;
                SetMotorFactor();
            }
        }

        protected int _backlashCompensationSize
        {
            get { return backlashCompensationSize; }
            set { SetField(ref backlashCompensationSize, value, nameof(BacklashCompensationSize)); }
        }

        public int BacklashCompensationSize
        {
            get { return _backlashCompensationSize; }
            set
            {
                if (_backlashCompensationSize == value)
                    return;
                _backlashCompensationSize = value;
                SetMotorBacklashCompensationSize();
            }
        }

        protected bool _useTwoSidedBacklashCompensation
        {
            get { return useTwoSidedBacklashCompensation; }
            set { SetField(ref useTwoSidedBacklashCompensation, value, nameof(UseTwoSidedBacklashCompensation)); }
        }

        public bool UseTwoSidedBacklashCompensation
        {
            get { return _useTwoSidedBacklashCompensation; }
            set
            {
                if (_useTwoSidedBacklashCompensation == value)
                    return;
                _useTwoSidedBacklashCompensation = value;
                SetMotorUseTwoSidedBacklashCompensation();
            }
        }

        protected int _minimalVelocity
        {
            get { return minimalVelocity; }
            set { SetField(ref minimalVelocity, value, nameof(MinimalVelocity)); }
        }

        public int MinimalVelocity
        {
            get { return _minimalVelocity; }
            set
            {
                if (_minimalVelocity == value)
                    return;
                _minimalVelocity = value;
                SetMotorMinimalVelocity();
            }
        }

        protected int _maximalVelocity
        {
            get { return maximalVelocity; }
            set { SetField(ref maximalVelocity, value, nameof(MaximalVelocity)); }
        }

        public int MaximalVelocity
        {
            get { return _maximalVelocity; }
            set
            {
                if (_maximalVelocity == value)
                    return;
                _maximalVelocity = value;
                SetMotorMaximalVelocity();
            }
        }

        protected int _acceleration
        {
            get { return acceleration; }
            set { SetField(ref acceleration, value, nameof(Acceleration)); }
        }

        public int Acceleration
        {
            get { return _acceleration; }
            set
            {
                if (_acceleration == value)
                    return;
                _acceleration = value;
                SetMotorAcceleration();
            }
        }

        protected int _current
        {
            get { return current; }
            set { SetField(ref current, value, nameof(Current)); }
        }

        public int Current
        {
            get { return _current; }
            set
            {
                if (_current == value)
                    return;
                _current = value;
                SetMotorCurrent();
            }
        }

        protected bool _reverseDirection
        {
            get { return reverseDirection; }
            set { SetField(ref reverseDirection, value, nameof(ReverseDirection)); }
        }

        public bool ReverseDirection
        {
            get { return _reverseDirection; }
            set
            {
                if (_reverseDirection == value)
                    return;
                _reverseDirection = value;
                SetMotorReverseDirection();
            }
        }

        #endregion

        #region Conversions

        /// <summary>
        /// Min and Max cover a negative Factor, which reverses the scale. Factor -10, Affix 0 and
        /// MaximalPosition 1000 give 0 and -100, so the range is -100 to 0.
        /// </summary>
        public double MinimalPositionInUnits => Math.Min(ConvertStepsToUnitsNoRangeCheck(0), ConvertStepsToUnitsNoRangeCheck(MaximalPosition));

        public double MaximalPositionInUnits => Math.Max(ConvertStepsToUnitsNoRangeCheck(0), ConvertStepsToUnitsNoRangeCheck(MaximalPosition));

        public double ConvertStepsToUnitsNoRangeCheck(double steps)
        {
            return steps / Factor + Affix;
        }

        /// <summary>
        /// Inverse of ConvertStepsToUnitsNoRangeCheck: 7.5 units with Factor 100 and Affix 5 give
        /// 250 steps.
        /// </summary>
        public double ConvertUnitsToStepsNoRangeCheck(double units)
        {
            return (units - Affix) * Factor;
        }

        /// <summary>
        /// NaN for steps outside 0..MaximalPosition.
        /// </summary>
        public double ConvertStepsToUnits(double steps)
        {
            if (!IsStepsInRange(steps))
                return double.NaN;
            return ConvertStepsToUnitsNoRangeCheck(steps);
        }

        /// <summary>
        /// Rounded to whole steps; NaN when the rounded steps are outside 0..MaximalPosition.
        /// </summary>
        public double ConvertUnitsToSteps(double units)
        {
            // Math.Round rounds halves to even by default, so 250.5 steps become 250 and 251.5
            // become 252.
            var steps = Math.Round(ConvertUnitsToStepsNoRangeCheck(units));
            if (!IsStepsInRange(steps))
                return double.NaN;
            return steps;
        }

        /// <summary>
        /// NaN outside the motor's range or the calculator's valid range.
        /// </summary>
        public double ConvertUnitsToSuperUnits(double units)
        {
            // The steps conversion serves only as a range check; the unrounded units are passed
            // on.
            if (double.IsNaN(ConvertUnitsToSteps(units)))
                return double.NaN;
            return SuperUnitsCalculator.CalculatePositionInSuperUnits(units);
        }

        /// <summary>
        /// The lowest position in units within the motor's range that gives these super units, or
        /// NaN.
        /// </summary>
        public double ConvertSuperUnitsToUnits(double superUnits)
        {
            // The range is built fresh on each call, so changes to Factor, Affix or
            // MaximalPosition apply at once.
            return SuperUnitsCalculator.CalculatePositionInUnits(superUnits, new DoubleRange(MinimalPositionInUnits, MaximalPositionInUnits));
        }

        private bool IsStepsInRange(double steps)
        {
            // NaN fails both comparisons, so it counts as out of range.
            return steps >= 0 && steps <= MaximalPosition;
        }

        private void ThrowIfStepsOutOfRange(int steps)
        {
            if (!IsStepsInRange(steps))
                throw new ArgumentOutOfRangeException(nameof(steps), steps, $"Motor {Index} can't go to {steps} steps: the range is 0 to {MaximalPosition}.");
        }

        #endregion

        /// <summary>
        /// A copy of the current state, in the form the server sends it.
        /// </summary>
        public MotorData GetRepresentationalState()
        {
            // The new calculator receives copies of the parameters, so the snapshot shares neither
            // the live calculator nor its range instance.
            var superUnits = new MotorSuperUnits();
            superUnits.TransferParameters(SuperUnitsCalculator);
            // Values are read through the public getters; TargetPositionByRelative and
            // TargetNamedPosition are derived and have no fields of their own.
            return new MotorData
            {
                Index = Index,
                Title = Title,
                LongTitle = LongTitle,
                RequiredAccessLevel = RequiredAccessLevel,
                TargetPosition = TargetPosition,
                TargetPositionInUnits = TargetPositionInUnits,
                TargetPositionInSuperUnits = TargetPositionInSuperUnits,
                ActualPosition = ActualPosition,
                ActualPositionInUnits = ActualPositionInUnits,
                IsLeftSwitchPressed = IsLeftSwitchPressed,
                IsRightSwitchPressed = IsRightSwitchPressed,
                IgnoreLeftSwitch = IgnoreLeftSwitch,
                IgnoreRightSwitch = IgnoreRightSwitch,
                IsHoming = IsHoming,
                IsFrozen = IsFrozen,
                Acceleration = Acceleration,
                Current = Current,
                MaximalVelocity = MaximalVelocity,
                MinimalVelocity = MinimalVelocity,
                MaximalPosition = MaximalPosition,
                StepDivision = StepDivision,
                ReverseDirection = ReverseDirection,
                ZeroOffset = ZeroOffset,
                UnitName = UnitName,
                Affix = Affix,
                Factor = Factor,
                BacklashCompensationSize = BacklashCompensationSize,
                UseTwoSidedBacklashCompensation = UseTwoSidedBacklashCompensation,
                ResetMotorOnLaunch = ResetMotorOnLaunch,
                ForbiddenRangesGeneratorMargin = ForbiddenRangesGeneratorMargin,
                SuperUnitsCalculator = superUnits,
                NamedPositions = NamedPositions.Select(d => d.DeepClone()).ToList(),
                ForbiddenRanges = ForbiddenRanges.Select(d => d.DeepCloneUsingJsonSerialization()).ToList()
            };
        }

        #region Steps

        /// <summary>
        /// Sends the event. A derived class that adds its own properties sends it itself.
        /// </summary>
        [InterceptTelemetry]
        protected virtual void InterceptTelemetryData(EventTelemetry data)
        {
            // Every report from TrackSettingChange passes through here, so an override that skips
            // this base call suppresses those reports.
            Logger.TrackEvent(data);
        }

        /// <summary>
        /// Reports a changed setting as an "Act" event, the form the telemetry weaver uses for a
        /// property set.
        /// </summary>
        private void TrackSettingChange(string member, object value)
        {
            var data = new EventTelemetry("Act");
            data.Properties.Add("Class", GetType().Name);
            data.Properties.Add("Member", member);
            // ToString uses the current culture, so a double such as 7.5 may appear with a comma
            // as its decimal separator.
            data.Properties.Add("Val", value == null ? "<null>" : value.ToString());
            data.Properties.Add("ActKind", "SetProp");
            InterceptTelemetryData(data);
        }

        /// <summary>
        /// Each default hook only reports telemetry. An override sends the change to the device,
        /// and keeps the report only if it calls the base.
        /// </summary>
        protected virtual void SetMotorTitle() => TrackSettingChange(nameof(Title), _title);

        protected virtual void SetMotorLongTitle() => TrackSettingChange(nameof(LongTitle), _longTitle);

        protected virtual void SetMotorRequiredAccessLevel() => TrackSettingChange(nameof(RequiredAccessLevel), _RequiredAccessLevel);

        protected virtual void SetMotorResetOnLaunch() => TrackSettingChange(nameof(ResetMotorOnLaunch), _ResetOnLaunch);

        protected virtual void SetForbiddenRangesGeneratorMargin() => TrackSettingChange(nameof(ForbiddenRangesGeneratorMargin), _ForbiddenRangesGeneratorMargin);

        protected virtual void SetMotorZeroOffset() => TrackSettingChange(nameof(ZeroOffset), _zeroOffset);

        protected virtual void SetMotorUnitName() => TrackSettingChange(nameof(UnitName), _unitName);

        protected virtual void SetMotorBacklashCompensationSize() => TrackSettingChange(nameof(BacklashCompensationSize), _backlashCompensationSize);

        protected virtual void SetMotorUseTwoSidedBacklashCompensation() => TrackSettingChange(nameof(UseTwoSidedBacklashCompensation), _useTwoSidedBacklashCompensation);

        protected virtual void SetMotorAffix() => TrackSettingChange(nameof(Affix), _affix);

        protected virtual void SetMotorFactor() => TrackSettingChange(nameof(Factor), _factor);

        /// <summary>
        /// The abstract hooks have no default, so every derived class must handle these changes
        /// itself.
        /// </summary>
        protected abstract void SetMotorIsFrozen();

        /// <summary>
        /// Called after all three local targets are updated, so an implementation can read any of
        /// them.
        /// </summary>
        protected abstract void SetMotorTargetPosition();

        /// <summary>
        /// Receives the signed difference in steps, not the new target.
        /// </summary>
        protected abstract void SetMotorTargetPositionRelative(int diff);

        protected abstract void SetMotorTargetPositionInUnits();

        protected abstract void SetMotorTargetPositionInSuperUnits();

        protected abstract void StartMotorHoming();

        protected abstract void StopMotorHoming();

        protected abstract void StopMotorMoving();

        protected abstract void SetMotorMaximalPosition();

        protected abstract void SetMotorMinimalVelocity();

        protected abstract void SetMotorMaximalVelocity();

        protected abstract void SetMotorAcceleration();

        protected abstract void SetMotorCurrent();

        protected abstract void SetMotorReverseDirection();

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns whether the field changed, which callers use to raise dependent notices only
        /// after a real change. The default comparer for double treats NaN as equal to NaN.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}

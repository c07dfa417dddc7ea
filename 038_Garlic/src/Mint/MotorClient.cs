/*
 * MotorClient keeps a client-side copy of one remote motor, addressed by Index, and sends changes
 * both ways. Server snapshots come in through the two UpdateFromRepresentationalState overloads,
 * which write the local fields and properties. Local edits go out through the overridden
 * Set/Start/Stop hooks, each of which passes the current field value and Index to IMotorsService.
 * Every outbound call catches and discards any exception, so callers never see a service failure.
 * Named-position renumbering runs on the WPF application dispatcher, and the super-units transfer
 * is serialized by a per-instance lock.
 */
using ApplicationInsightsWeaver;
using Microsoft.ApplicationInsights.DataContracts;
using Mint.Abstractions;
using Mint.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Mint
{
    /// <summary>
    /// Implements INotifyPropertyChanged; the OnPropertyChanged calls here pass property names as
    /// literal strings, which must match the property names exactly.
    /// </summary>
    public class MotorClient : CommonMotorClientBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for GetSerialNumber; the delegate is called afresh for each telemetry
        /// event rather than cached.
        /// </summary>
        private Func<string> getSerialNumber;
        private Func<string> getDeviceModel;
        /// <summary>
        /// Backing field for IsTransferingSuperUnitsInfo, set only inside SyncSuperUnits.
        /// </summary>
        private bool isTransferingSuperUnitsInfo;

        /// <summary>
        /// Adds serial number, model, title and index to each event before logging it, invoking
        /// both device delegates at that moment. Properties.Add throws if any of these four keys is
        /// already present on the event, and a null delegate throws before the event is logged.
        /// </summary>
        [InterceptTelemetry]
        protected override void InterceptTelemetryData(EventTelemetry data)
        {
            data.Properties.Add("SN", GetSerialNumber());
            data.Properties.Add("Model", GetDeviceModel());
            data.Properties.Add("MotorTitle", Title);
            data.Properties.Add("MotorIndex", Index.ToString());
            Logger.TrackEvent(data);
        }

        /// <summary>
        /// Replaces the server's whole named-position set for this motor with the given sequence;
        /// it does not merge with it.
        /// </summary>
        public void SendNamedPositionsToServer(IEnumerable<NamedMotorPosition> positions)
        {
            try
            {
                ClientService.OverwriteNamedMotorPositions(Index, new NamedMotorPositionData(positions));
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Replaces the server's whole forbidden-range set for this motor with the given ranges.
        /// </summary>
        public void SendForbiddenRangesToServer(IEnumerable<ForbiddenMotorPositionRange> ranges)
        {
            try
            {
                ClientService.OverwriteForbiddenMotorPositionRanges(Index, new ForbiddenMotorPositionRangeData(ranges));
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Sends the whole SuperUnitsCalculator object for this Index, not individual changed
        /// parameters.
        /// </summary>
        [IgnoreTelemetry]
        public void SendSuperUnitsCalculatorParametersToServer()
        {
            try
            {
                ClientService.SetMotorSuperUnitsParameters(Index, SuperUnitsCalculator);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Assigned once in the constructor; every outbound call on this class goes through it.
        /// </summary>
        protected IMotorsService ClientService { get; }
        /// <summary>
        /// One lock object per instance, so super-units transfers are serialized per motor, not
        /// across motors.
        /// </summary>
        private object SuperUnitsTransferLock { get; } = new object();

        /// <summary>
        /// Index goes to the base class. The delegates are assigned through the private setters, so
        /// PropertyChanged fires during construction unless a delegate is null.
        /// </summary>
        public MotorClient(int index, IMotorsService clientService, Func<string> getSerialNumber, Func<string> getDeviceModel) : base(index)
        {
            GetSerialNumber = getSerialNumber;
            GetDeviceModel = getDeviceModel;
            ClientService = clientService;
        }

        public Func<string> GetSerialNumber
        {
            get { return getSerialNumber; }
            private set
            {
                // Static object.Equals treats two delegates as equal when they share method and
                // target, so reassigning an equivalent delegate raises no notification.
                if (Equals(GetSerialNumber, value))
                    return;
                getSerialNumber = value;
                OnPropertyChanged("GetSerialNumber");
            }
        }

        public Func<string> GetDeviceModel
        {
            get { return getDeviceModel; }
            private set
            {
                if (Equals(GetDeviceModel, value))
                    return;
                getDeviceModel = value;
                OnPropertyChanged("GetDeviceModel");
            }
        }

        /// <summary>
        /// Most values are written straight to backing fields, which skips whatever the matching
        /// property setters do. Only the actual positions, limit switches, IsHoming and the two
        /// Ignore switch flags go through their properties.
        /// </summary>
        [IgnoreTelemetry]
        public void UpdateFromRepresentationalState(MotorData motorData)
        {
            _RequiredAccessLevel = motorData.RequiredAccessLevel;
            _targetPosition = motorData.TargetPosition;
            _targetPositionInUnits = motorData.TargetPositionInUnits;
            ActualPosition = motorData.ActualPosition;
            ActualPositionInUnits = motorData.ActualPositionInUnits;
            _acceleration = motorData.Acceleration;
            _title = motorData.Title;
            _longTitle = motorData.LongTitle;
            _targetPosition = motorData.TargetPosition;
            IsLeftSwitchPressed = motorData.IsLeftSwitchPressed;
            IsRightSwitchPressed = motorData.IsRightSwitchPressed;
            _current = motorData.Current;
            _maximalVelocity = motorData.MaximalVelocity;
            _minimalVelocity = motorData.MinimalVelocity;
            _unitName = motorData.UnitName;
            _affix = motorData.Affix;
            _factor = motorData.Factor;
            _zeroOffset = motorData.ZeroOffset;
            _maximalPosition = motorData.MaximalPosition;
            _stepDivision = motorData.StepDivision;
            _reverseDirection = motorData.ReverseDirection;
            _backlashCompensationSize = motorData.BacklashCompensationSize;
            IsHoming = motorData.IsHoming;
            _isFrozen = motorData.IsFrozen;
            _ResetOnLaunch = motorData.ResetMotorOnLaunch;
            _ForbiddenRangesGeneratorMargin = motorData.ForbiddenRangesGeneratorMargin;

            // NamedPositions must be non-null here, because SyncNamedPositions reads its Count
            // without a check; a null ForbiddenRanges is skipped. The target fields are assigned
            // above, before SyncNamedPositions reads TargetPosition.
            SyncSuperUnits(motorData.SuperUnitsCalculator);
            SyncNamedPositions(motorData.NamedPositions);
            SyncForbbidenRanges(motorData.ForbiddenRanges);

            // Set through their properties after the collection syncs have finished.
            IgnoreLeftSwitch = motorData.IgnoreLeftSwitch;
            IgnoreRightSwitch = motorData.IgnoreRightSwitch;
        }

        /// <summary>
        /// True only while SyncSuperUnits copies server parameters into the calculator. Observers
        /// can check it to tell a server-driven change from a local edit.
        /// </summary>
        public bool IsTransferingSuperUnitsInfo
        {
            get => isTransferingSuperUnitsInfo;
            private set
            {
                if (isTransferingSuperUnitsInfo == value)
                    return;
                isTransferingSuperUnitsInfo = value;
                OnPropertyChanged("IsTransferingSuperUnitsInfo");
            }
        }

        /// <summary>
        /// The flag is raised before TransferParameters and cleared after it, all under the lock.
        /// Monitor locks are re-entrant, so a nested call on the same thread does not block.
        /// </summary>
        private void SyncSuperUnits(MotorSuperUnits data)
        {
            lock (SuperUnitsTransferLock)
            {
                IsTransferingSuperUnitsInfo = true;
                SuperUnitsCalculator.TransferParameters(data);
                IsTransferingSuperUnitsInfo = false;
            }
        }

        /// <summary>
        /// A null master leaves the local ranges unchanged. Items count as equal when their
        /// ToString() text matches, x =&gt; x passes master items through unconverted, and the last
        /// delegate reconciles a pair by calling Transfer.
        /// </summary>
        private void SyncForbbidenRanges(List<ForbiddenMotorPositionRange> master)
        {
            if (master == null)
                return;
            Utils.CollectionSyncHelpers.UpdateCollectionDispatch(ForbiddenRanges, master, x => x, (x, y) => x.ToString() == y.ToString(), null, (x, y) =>
            {
                x.Transfer(y);
            });
        }

        /// <summary>
        /// Runs the collection helper only when the lists differ, first by count and then item by
        /// item with IsSameAs. Example: with three items on each side and item 1 differing, the
        /// loop sets changed at i = 1 and stops.
        /// </summary>
        private void SyncNamedPositions(List<NamedMotorPosition> master)
        {
            var changed = false;
            if (master.Count != NamedPositions.Count)
                changed = true;
            if (!changed)
            {
                for (int i = 0; i < master.Count; i++)
                {
                    if (!master[i].IsSameAs(NamedPositions[i]))
                    {
                        changed = true;
                        break;
                    }
                }
            }
            // Items are matched by reference, so master objects that are distinct from the local
            // ones never match. The converter wires each master item's PositionSetter so that
            // choosing that position sets this motor's TargetPosition.
            if (changed)
                Utils.CollectionSyncHelpers.UpdateCollectionDispatch(NamedPositions, master, x=> { x.PositionSetter = (position) => TargetPosition = position; return x; }, (x, y) => ReferenceEquals(x, y), null, null);

            // Runs on every call, even when nothing changed. Dispatcher.Invoke blocks until the
            // loop finishes on the UI thread, and it needs Application.Current to be non-null.
            // Positions are renumbered 0, 1, 2 in their current order, and each is told the
            // current TargetPosition.
            var index = 0;
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var pos in NamedPositions)
                {
                    pos.LetKnowAboutActualPosition(TargetPosition);
                    pos.Index = index++;
                }
            });
        }

        /// <summary>
        /// Reversed by the next lean update, which sets IsAvailable back to true.
        /// </summary>
        [IgnoreTelemetry]
        public void SetUnAvailable()
        {
            IsAvailable = false;
        }

        /// <summary>
        /// Lean update for frequently changing values. Unlike the full overload it also sets
        /// _targetPositionInSuperUnits, and every call marks the motor available again.
        /// </summary>
        [IgnoreTelemetry]
        public void UpdateFromRepresentationalState(MotorDataThatChangesOften motorDataLean)
        {
            _targetPosition = motorDataLean.TargetPosition;
            _targetPositionInUnits = motorDataLean.TargetPositionInUnits;
            _targetPositionInSuperUnits = motorDataLean.TargetPositionInSuperUnits;
            ActualPosition = motorDataLean.ActualPosition;
            ActualPositionInUnits = motorDataLean.ActualPositionInUnits;
            _targetPosition = motorDataLean.TargetPosition;
            IsLeftSwitchPressed = motorDataLean.IsLeftSwitchPressed;
            IsRightSwitchPressed = motorDataLean.IsRightSwitchPressed;
            IsHoming = motorDataLean.IsHoming;
            IsAvailable = true;
        }

        /// <summary>
        /// Sends the current _isFrozen field, so the base class must update that field before
        /// calling this hook.
        /// </summary>
        protected override void SetMotorIsFrozen()
        {
            try
            {
                ClientService.SetMotorIsFrozen(Index, _isFrozen);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Sends the absolute step target taken from _targetPosition.
        /// </summary>
        protected override void SetMotorTargetPosition()
        {
            try
            {
                ClientService.SetTargetPosition(Index, _targetPosition);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Passes only the offset to the server; _targetPosition is left unchanged until a later
        /// state update arrives.
        /// </summary>
        protected override void SetMotorTargetPositionRelative(int diff)
        {
            try
            {
                ClientService.SetTargetPositionRelative(Index, diff);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Sends the target expressed in units rather than steps.
        /// </summary>
        protected override void SetMotorTargetPositionInUnits()
        {
            try
            {
                ClientService.SetTargetPositionInUnits(Index, _targetPositionInUnits);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Sends the target in super units; only the lean update refreshes this field from the
        /// server.
        /// </summary>
        protected override void SetMotorTargetPositionInSuperUnits()
        {
            try
            {
                ClientService.SetTargetPositionInSuperUnits(Index, _targetPositionInSuperUnits);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Takes only Index; the homing state itself arrives through IsHoming in later updates.
        /// </summary>
        protected override void StartMotorHoming()
        {
            try
            {
                ClientService.StartMotorHoming(Index);
            }
            catch (Exception e)
            {

            }
        }

        protected override void StopMotorHoming()
        {
            try
            {
                ClientService.StopMotorHoming(Index);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Stops motion on the server side; local target fields are left as they are.
        /// </summary>
        protected override void StopMotorMoving()
        {
            try
            {
                ClientService.StopMotor(Index);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Calls the base hook first, inside the try. If the base throws, the service call is
        /// skipped and the exception is discarded too.
        /// </summary>
        protected override void SetMotorTitle()
        {
            try
            {
                base.SetMotorTitle();
                ClientService.SetMotorTitle(Index, _title);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Same ordering as SetMotorTitle: base hook first, then the access level is sent.
        /// </summary>
        protected override void SetMotorRequiredAccessLevel()
        {
            try
            {
                base.SetMotorRequiredAccessLevel();
                ClientService.SetMotorRequiredAccessLevel(Index, _RequiredAccessLevel);
            }
            catch (Exception e)
            {

            }
        }

        protected override void SetMotorLongTitle()
        {
            try
            {
                base.SetMotorLongTitle();
                ClientService.SetMotorLongTitle(Index, _longTitle);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// The local field is _ResetOnLaunch, but the service method used is
        /// SetMotorResetUponLaunch.
        /// </summary>
        protected override void SetMotorResetOnLaunch()
        {
            try
            {
                base.SetMotorResetOnLaunch();
                ClientService.SetMotorResetUponLaunch(Index, _ResetOnLaunch);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Sends the margin value that the full state update also copies back from the server.
        /// </summary>
        protected override void SetForbiddenRangesGeneratorMargin()
        {
            try
            {
                base.SetForbiddenRangesGeneratorMargin();
                ClientService.SetForbiddenRangesGeneratorMargin(Index, _ForbiddenRangesGeneratorMargin);
            }
            catch (Exception e)
            {

            }
        }

        protected override void SetMotorZeroOffset()
        {
            try
            {
                base.SetMotorZeroOffset();
                ClientService.SetMotorZeroOffset(Index, _zeroOffset);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Unlike the title-style hooks, this one does not call the base hook before sending.
        /// </summary>
        protected override void SetMotorMaximalPosition()
        {
            try
            {
                ClientService.SetMotorMaximalPosition(Index, _maximalPosition);
            }
            catch (Exception e)
            {

            }
        }

        protected override void SetMotorUnitName()
        {
            try
            {
                base.SetMotorUnitName();
                ClientService.SetMotorUnitName(Index, _unitName);
            }
            catch (Exception e)
            {

            }
        }

        protected override void SetMotorBacklashCompensationSize()
        {
            try
            {
                base.SetMotorBacklashCompensationSize();
                ClientService.SetMotorBacklashCompensationSize(Index, _backlashCompensationSize);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// _useTwoSidedBacklashCompensation is never assigned by either state update, so only local
        /// edits change it.
        /// </summary>
        protected override void SetMotorUseTwoSidedBacklashCompensation()
        {
            try
            {
                base.SetMotorUseTwoSidedBacklashCompensation();
                ClientService.SetMotorUseTwoSidedBacklashCompensation(Index, _useTwoSidedBacklashCompensation);
            }
            catch (Exception e)
            {

            }
        }

        protected override void SetMotorAffix()
        {
            try
            {
                base.SetMotorAffix();
                ClientService.SetMotorAffix(Index, _affix);
            }
            catch (Exception e)
            {

            }
        }

        protected override void SetMotorFactor()
        {
            try
            {
                base.SetMotorFactor();
                ClientService.SetMotorFactor(Index, _factor);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// The velocity, acceleration, current and direction hooks below send their field directly,
        /// without calling the base hook.
        /// </summary>
        protected override void SetMotorMinimalVelocity()
        {
            try
            {
                ClientService.SetMotorMinimalVelocity(Index, _minimalVelocity);
            }
            catch (Exception e)
            {

            }
        }

        protected override void SetMotorMaximalVelocity()
        {
            try
            {
                ClientService.SetMotorMaximalVelocity(Index, _maximalVelocity);
            }
            catch (Exception e)
            {

            }
        }

        protected override void SetMotorAcceleration()
        {
            try
            {
                ClientService.SetMotorAcceleration(Index, _acceleration);
            }
            catch (Exception e)
            {

            }
        }

        protected override void SetMotorCurrent()
        {
            try
            {
                ClientService.SetMotorCurrent(Index, _current);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Sends the current _reverseDirection field for this Index; any exception is discarded
        /// like the others.
        /// </summary>
        protected override void SetMotorReverseDirection()
        {
            try
            {
                ClientService.SetMotorReverseDirection(Index, _reverseDirection);
            }
            catch (Exception e)
            {

            }
        }
    }
}

using PostSharp.Patterns.Model;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive.Linq;
using Utils;
using BeamPositioning.Models;
using SciChart.Charting.Model.DataSeries;

namespace QuadrantsBeamPositioning.Positioning
{
    [NotifyPropertyChanged]
    public class SingleAxisPositioner : INotifyPropertyChanged, IDisposable
    {
        private bool disposedValue;
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private Serilog.ILogger Logger { get; }

        private List<IDisposable> StuffToDispose { get; } = new List<IDisposable>();

        // This timer is used to watch if motor is movinf or not
        private Utils.UpdateStateHelper MotorMovedLooper { get; }

        // Getting target's state from the user
        private Func<bool> GetIsBeamWithinCorrectTarget { get; }

        /// <summary>
        /// Last time the motor has been asked to move.
        /// We take into account the latest call to TrySetPosition and ignore calls initiated inside to move from inside this class.
        /// </summary>
        DateTime LastTimeMotorMovedUTC { get; set; } = DateTime.MinValue;

        void CheckIfMotorMovedRecently()
        {
            var timeSpan = DateTime.UtcNow -
                LastTimeMotorMovedUTC;

            // Within 500 ms of the last move the indication is always kept; between 500 ms and 5 s
            // it is cleared only once the motor reports it has stopped, and after 5 s it is
            // cleared regardless.
            if (timeSpan > TimeSpan.FromMilliseconds(500))
            {
                // Several seconds have passed in which the motor was programmed to move once every 0.2ms
                // Might be that the motor is simply not moving because  it already arrived to it's destination, or that it's broken

                if (timeSpan > TimeSpan.FromMilliseconds(5000) || !Motor.IsMotorMoving())
                {
                    RecentMovementIndication = 0;
                }
            }
        }

        void WatchMotorMoving(MotorMovedData data)
        {
            var diff = data.TargetPosition - data.PreviousTargetPosition;
            // Scales the step into the beam movement it causes: a calibrated PGain is half the
            // motor units per beam unit, e.g. a step of 0.05 with PGain 0.1 gives 0.05 / 2 / 0.1 =
            // 0.25, negated when Invert is set.
            RecentMovementIndication = diff / 2 / PID.Settings.PGain * (Invert ? -1 : 1);
            LastTimeMotorMovedUTC = DateTime.UtcNow;
        }

        /// <summary>
        /// The beam position on this axis over time, the newest 1000 samples.
        /// </summary>
        public XyDataSeries<DateTime, double> PositionSeries { get; } = new XyDataSeries<DateTime, double>() { FifoCapacity = 1000 };

        bool _IsFeedbackEnabled { get; set; }

        /// <summary>
        /// Is feedback from camera takeen into account
        /// </summary>
        public bool IsFeedbackEnabled
        {
            get => _IsFeedbackEnabled;
            set
            {
                _IsFeedbackEnabled = value;
                // Accumulated integral from a previous feedback period would otherwise cause a
                // jump when feedback resumes.
                PID.ResetIntegral();
            }
        }

        public bool Invert { get; set; }

        /// <summary>
        /// How many camera samples have been analyzed and the motor hasn't moved
        /// </summary>
        int MotorNotMovedForSamplesCount { get; set; }

        /// <summary>
        /// Recenet movements, negative means movements to the left, positive to the right
        /// </summary>
        public double RecentMovementIndication { get; private set; }

        /// <summary>
        /// If there was motor movement recently that might affect the next few samples
        /// </summary>
        public bool HasRecentMovement
        {
            get => RecentMovementIndication != 0;
        }

        /// <summary>
        /// Last read actual position
        /// </summary>
        public double ActualNormalizedPosition { get; private set; }

        /// <summary>
        /// Last read target position
        /// </summary>
        double _TargetNormalizedPosition { get; set; }

        /// <summary>
        /// Last read target position
        /// </summary>
        public double TargetNormalizedPosition { get => _TargetNormalizedPosition; set => SetNormalizedTargetPosition(value); }


        /// <summary>
        /// This function is used by the GUI to update the last read position on the track bar
        /// </summary>
        public double ConvertToNormalizedPosition(double actualPositionInUnits)
        {
            if (Motor == null || !Motor.IsMotorAvailable)
                return 0;

            // Maps the motor range onto 0..100; e.g. min 10, max 30, position 15 gives (15 - 10) /
            // 20 * 100 = 25.
            return (actualPositionInUnits - Motor.GetMinMotorPosition()) / (Motor.GetMaxMotorPosition() - Motor.GetMinMotorPosition()) * 100;
        }


        /// <summary>
        /// This function is used by the GUI to update the target position as the user moves the trackbar
        /// </summary>
        void SetNormalizedTargetPosition(double normalizedPosition)
        {
            if (Motor == null || !Motor.IsMotorAvailable)
                return;

            // Inverse of ConvertToNormalizedPosition; e.g. 25 with min 10, max 30 gives 0.25 * 20
            // + 10 = 15.
            var position = normalizedPosition / 100
                * (Motor.GetMaxMotorPosition() - Motor.GetMinMotorPosition())
                + Motor.GetMinMotorPosition();
            Motor.TrySetPosition(position);
        }

        DateTime LastUpdateTime { get; set; } = DateTime.MinValue;
        public void UpdateMotorPosition()
        {
            // Limits hardware reads to once per 0.5 s; a null Motor passes this check and the
            // resulting exception is swallowed below.
            if (DateTime.UtcNow - LastUpdateTime < TimeSpan.FromSeconds(0.5) || Motor?.IsMotorAvailable == false)
                return;
            
            try
            {
                ActualNormalizedPosition = ConvertToNormalizedPosition(Motor.GetActualPosition());
                _TargetNormalizedPosition = ConvertToNormalizedPosition(Motor.GetTargetPosition());

                // Only set after both reads succeed, so a failed read is retried on the next call
                // instead of waiting another 0.5 s.
                LastUpdateTime = DateTime.UtcNow;
            }
            catch (Exception)
            {
            }
        }
        public void OnNewPosition(double beamPosition, int movingAveragerWindowSize)
        {
            // Counted before the position read, so samples dropped by a communication error still
            // count toward settling.
            MotorNotMovedForSamplesCount++;
            PositionSeries.Append(DateTime.Now, beamPosition);

            double currentActualPositionInPhysicalUnits;
            try
            {
                currentActualPositionInPhysicalUnits = Motor.GetActualPosition();
                ActualNormalizedPosition = ConvertToNormalizedPosition(currentActualPositionInPhysicalUnits);
            }
            catch (MotorProviderCommunicationException)
            {
                // Without a fresh actual position no correction can be computed, so the sample is
                // skipped.
                return;
            }

            // Keeps the counter from growing without bound; 100000 is still far above any
            // moving-average window, so the settled check below stays satisfied.
            if (MotorNotMovedForSamplesCount == 200000)
                MotorNotMovedForSamplesCount = 100000;

            if (IsFeedbackEnabled)
            {
                bool isMotorStatic = false;
                try
                {
                    // If the query throws this stays false and no correction is made for this
                    // sample.
                    isMotorStatic = !Motor.IsMotorMoving();
                }
                catch (MotorProviderCommunicationException)
                {
                }

                // Check if the motor is static
                if (isMotorStatic &&
                    // Check that the beam is not within the target yet (double target size for off position)
                    !GetIsBeamWithinCorrectTarget() &&
                    // Check if the movement made recently caused noticeable changes in the measured position
                    movingAveragerWindowSize <= MotorNotMovedForSamplesCount)
                {
                    var adjustmentInPhysicalUnits = Invert ?
                        -1 * PID.NewValueMeasured(beamPosition) :
                        PID.NewValueMeasured(beamPosition);

                    try
                    {
                        // The PID output is a relative step added to the actual (not the target)
                        // position, so a slow motor does not accumulate steps onto an unreached
                        // target.
                        var targetPhysicalPositionToGoTo = currentActualPositionInPhysicalUnits + adjustmentInPhysicalUnits;
                        if (Motor.IsPositionInSafeRange(targetPhysicalPositionToGoTo))
                        {
                            Motor.TrySetPosition(targetPhysicalPositionToGoTo);

                            // Restarts the settling count; no further correction happens until
                            // movingAveragerWindowSize new samples arrive.
                            MotorNotMovedForSamplesCount = 0;
                        }
                        else
                        {
                            // An out-of-range target means the integral has wound up pushing
                            // toward a limit, so it is cleared instead of moving.
                            PID.ResetIntegral();
                        }
                    }
                    catch (MotorProviderCommunicationException)
                    {
                    }
                }
            }
        }

        public IMotorProvider Motor { get; }

        public bool TrySetPosition(double position)
        {
            // Read before the move so the indication reflects the distance from the previous
            // target.
            var currentTarget = Motor.GetTargetPosition();

            bool positionChanged = Motor.TrySetPosition(position);

            if (positionChanged)
            {
                var diff = position - currentTarget;
                // Same scale as the observed moves; e.g. a step of 0.4 with PGain 0.1 gives 0.4 /
                // 2 / 0.1 = 2.
                RecentMovementIndication = diff / 2 / PID.Settings.PGain * (Invert?-1:1);
            }
            
            return positionChanged;
        }


        public EvmeVia.Software.PIDController.PIDController PID { get; }
        #region Dispose Pattern

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                    StuffToDispose.ForEach(d => d?.Dispose());

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion


        public SingleAxisPositioner(
            IMotorProvider motor,
            Func<bool> getIsBeamWithinCorrectTarget,
            Serilog.ILogger logger)
        {
            Logger = logger;
            GetIsBeamWithinCorrectTarget = getIsBeamWithinCorrectTarget;
            Motor = motor;

            var PIDInitialValue = 0.1;
            var PIDSettings = new EvmeVia.Software.PIDController.PIDControllerSettings()
            {
                ResetIntegralOnZeroCrossing = true,

                EnableIntegralOnlyForSmallDeviations = true,
                IntegralSmallDeviationMax = 0.2,

                DisableDifferentialForSmallDeviations = true,
                DifferentialSmallDeviations = 0.1,

                WeakenProprtionalForSmallDeviations = true,
                ProportionalSmallDeviations = 0.05,
                ProportionalWeakiningDivider = 5,

                PGain = PIDInitialValue,
                IGain = PIDInitialValue / 5,
                DGain = PIDInitialValue / 10,

                AssumeEquidistantSpacing = false
            };
            PID = new EvmeVia.Software.PIDController.PIDController()
            {
                Settings = PIDSettings
            };



            // Polls every 0.2 s so the movement indication decays to zero once the motor stops
            // reporting moves.
            MotorMovedLooper = new UpdateStateHelper(TimeSpan.FromSeconds(0.2),
               CheckIfMotorMovedRecently);

            // Both the subscription and the looper are disposed with this object, which stops
            // further callbacks into it.
            StuffToDispose.Add(Motor.MotorMovedObservable.Subscribe(WatchMotorMoving));
            StuffToDispose.Add(MotorMovedLooper);
        }
    }
}

/*
 * Turns a stream of measurements into a PID correction relative to a setpoint. Each call to
 * NewValueMeasured shifts the current sample and its arrival time into the "last" slots and stores
 * the new sample. It then computes the proportional, integral and derivative terms from the two
 * errors and the seconds between samples. The integral term accumulates across calls in
 * IntegralCorrection. Zero-crossing detection can also keep state between calls when a threshold
 * is set.
 */
using PostSharp.Patterns.Model;
using System;
using System.ComponentModel;

namespace EvmeVia.Software.PIDController
{
    /// <summary>
    /// Simple PID controller implementation that calculates correction value based on
    /// given set point and subsequent measurements of the "real" system
    /// </summary>
    [NotifyPropertyChanged]
    public class PIDController : INotifyPropertyChanged
    {
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null delegate.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private double _Setpoint { get; set; }

        public double Setpoint { get { return _Setpoint; } set { _Setpoint = value; } }

        private PIDControllerSettings __settings = new PIDControllerSettings();

        public PIDControllerSettings Settings { get { return __settings; } set { __settings = value; } }

        /// <summary>
        /// Last measured value. 
        /// </summary>
        private double LastValue { get; set; }

        /// <summary>
        /// Most recent measured value
        /// </summary>
        private double CurrentValue { get; set; }

        /// <summary>
        /// Arrival time of the last pushed value
        /// </summary>
        private DateTime LastValueArrivalTime { get; set; }

        /// <summary>
        /// Arrival time of the most recently pushed value
        /// </summary>
        private DateTime CurrentValueArrivalTime { get; set; }

        /// <summary>
        /// Both errors are recomputed from the current Setpoint, so changing Setpoint shifts
        /// LastError too.
        /// </summary>
        private double LastError { get { return Setpoint - LastValue; } }

        public double CurrentError { get { return Setpoint - CurrentValue; } }

        public bool ZeroCrossingDetected
        {
            get
            {
                if (Settings.ZeroCrossingDetectionTreshold != 0)
                {
                    return CalculateZeroCrossing();
                }

                // Without a threshold, a crossing means the two errors have opposite signs, or the
                // current error is exactly zero; e.g. last 2 and current -1 give a product of -2,
                // which returns true.
                return CurrentError != 0 && LastError * CurrentError < 0 || CurrentError == 0;
            }
        }

        private int LastZeroCrossingDetectionSign { get; set; }

        /// <summary>
        /// Reading this updates LastZeroCrossingDetectionSign, so each property read can change
        /// what the next read returns.
        /// </summary>
        private bool CalculateZeroCrossing()
        {
            var treshold = Settings.ZeroCrossingDetectionTreshold;

            // Errors inside the threshold band count as zero, so they never register as a sign
            // change against the stored sign.
            var currentError = Math.Abs(CurrentError) < treshold ? 0 : CurrentError;

            // The first call always reports a crossing because no sign is stored yet.
            if (currentError * LastZeroCrossingDetectionSign < 0 || LastZeroCrossingDetectionSign == 0)
            {
                LastZeroCrossingDetectionSign = Math.Sign(CurrentError);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Saves most recent calculated correction value and is used to calculate difference between two back to back corrections
        /// </summary>
        public double CurrentCorrection
        {
            get; private set;
        }

        /// <summary>
        /// Absolute value of current error
        /// </summary>
        public double CurrentAbsoluteError
        {
            get { return Math.Abs(CurrentError); }
        }

        public double IntegralCorrection
        {
            get; private set;
        }

        public double ProportionalCorrection
        {
            get; private set;
        }

        public double DerivativeCorrection
        {
            get; private set;
        }

        /// <summary>
        /// Reset integral correction
        /// </summary>
        public void ResetIntegral()
        {
            IntegralCorrection = 0;
        }

        public double NewValueMeasured(double value)
        {
            // Bugfix: estimate of the time point of value measurement was wrong (we assumed that
            // the measurements are equidistant, but they are not).

            LastValue = CurrentValue;
            // On the first call the arrival time is still DateTime.MinValue, and LastValue takes
            // the default 0.
            LastValueArrivalTime = CurrentValueArrivalTime;

            // For the first measurement: LastValueArrivalTime == DateTime.MinValue
            if (LastValueArrivalTime == DateTime.MinValue)
            {
                LastValueArrivalTime = DateTime.UtcNow;
            }

            CurrentValue = value;
            CurrentValueArrivalTime = DateTime.UtcNow;

            // Difference between most two recent value arrival times    
            var timeDiff = (CurrentValueArrivalTime - LastValueArrivalTime).TotalSeconds;

            // Too long between two values
            var treshold = 3; // seconds
            // A gap of more than 3 seconds zeroes the integral and derivative terms for this step.
            var longTimeNoSee = timeDiff > treshold;

            ProportionalCorrection = CalculateProportionalCorrection();
            // The integral reads the previous IntegralCorrection before this assignment overwrites
            // it, so it must follow the stored state and not be computed twice.
            IntegralCorrection = CalculateIntegralCorrection(timeDiff, longTimeNoSee);
            DerivativeCorrection = CalculateDerivativeCorrection(timeDiff, longTimeNoSee);

            CurrentCorrection = ProportionalCorrection + IntegralCorrection + DerivativeCorrection;
            return CurrentCorrection;
        }

        private double CalculateProportionalCorrection()
        {
            if (!Settings.IsProportionalEnabled)
            {
                return 0;
            }

            // Example: PGain 2 and error 5 give 10; a divider of 4 reduces it to 2.5 when the
            // previous error is below ProportionalSmallDeviations.
            var pCorrection = CurrentError * Settings.PGain;

            if (Settings.WeakenProprtionalForSmallDeviations && Math.Abs(LastError) < Settings.ProportionalSmallDeviations)
            {
                return pCorrection / Settings.ProportionalWeakiningDivider;
            }
            else
            {
                return pCorrection;
            }
        }

        private double CalculateIntegralCorrection(double timeDiff, bool longTimeNoSee)
        {
            // This is checked before the enabled flag, so a crossing clears the sum even when the
            // integral term is off.
            if (ZeroCrossingDetected && Settings.ResetIntegralOnZeroCrossing)
            {
                ResetIntegral();
                return 0;
            }

            // Any early return of 0 here also discards the accumulated sum, because the caller
            // stores the result in IntegralCorrection.
            if (!Settings.IsIntegralEnabled)
            {
                return 0;
            }

            if (longTimeNoSee)
            {
                return 0;
            }

            if (Settings.EnableIntegralOnlyForSmallDeviations && Math.Abs(LastError) > Settings.IntegralSmallDeviationMax)
            {
                return 0;
            }

            // Example: a stored sum of 1, error 2, 0.5 s and IGain 0.1 give 1.1. A limit of 1 then
            // clamps it to 1, keeping the sign.
            var iCorrection = IntegralCorrection + CurrentError * timeDiff * Settings.IGain;

            if (Math.Abs(Settings.MaxAbsoluteIntegralCorrection) < Math.Abs(iCorrection))
            {
                iCorrection = Math.Sign(iCorrection) * Math.Abs(Settings.MaxAbsoluteIntegralCorrection);
            }

            return iCorrection;
        }

        private double CalculateDerivativeCorrection(double timeDiff, bool longTimeNoSee)
        {
            if (!Settings.IsDifferentialEnabled)
            {
                return 0;
            }

            if (longTimeNoSee)
            {
                return 0;
            }

            // On the first sample both arrival times are set from DateTime.UtcNow, so the gap is
            // close to zero. This check stops a division by zero when the gap is exactly 0.
            if (timeDiff <= 0)
            {
                return 0;
            }

            if (Settings.DisableDifferentialForSmallDeviations && Math.Abs(LastError) < Settings.DifferentialSmallDeviations)
            {
                return 0;
            }

            // Example: DGain 2 and the error going from 4 to 3 over 0.5 s give 2 * -1 / 0.5 = -4.
            // The result is then clamped to MaxAbsoluteDifferentialCorrection.
            var dCorrection = Settings.DGain * (CurrentError - LastError) / timeDiff;

            if (Math.Abs(Settings.MaxAbsoluteDifferentialCorrection) < Math.Abs(dCorrection))
            {
                dCorrection = Math.Sign(dCorrection) * Math.Abs(Settings.MaxAbsoluteDifferentialCorrection);
            }

            return dCorrection;
        }
    }
}

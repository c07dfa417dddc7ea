/*
 * Computes a PID correction from successive measurements. Each call to NewValueMeasured moves the
 * previous reading and its UTC arrival time into the Last slots, stores the new reading, and works
 * out the elapsed seconds. The proportional, integral and derivative terms are then computed in
 * that order from the errors against Setpoint and the shared Settings. Each term is stored in its
 * public property, and the three are summed. Only the integral term carries state across calls,
 * because each result builds on the stored IntegralCorrection, so any gate that returns zero also
 * discards the accumulated sum.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.Model;

namespace EvmeVia.Software.PIDController
{
	[NotifyPropertyChanged]
	public class PIDController : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;


		/// <summary>
		/// Reads the event once into a local so the null check and the invocation use the same
		/// delegate.
		/// </summary>
		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
		}

		[Reference]
		private double _Setpoint;
		public double Setpoint
		{
			get => this._Setpoint;
			set => this._Setpoint = value;
		}

		[Reference] private PIDControllerSettings _settings = new PIDControllerSettings();
		public PIDControllerSettings Settings
		{
			get => _settings;
			set => _settings = value;
		}

		private double _lastValue;
		private double LastValue
		{
			get => _lastValue;
			set => _lastValue = value;
		}

		private double _currentValue;
		private double CurrentValue
		{
			get => _currentValue;
			set => _currentValue = value;
		}

		private DateTime _lastValueArrivalTime;
		private DateTime LastValueArrivalTime
		{
			get => _lastValueArrivalTime;
			set => _lastValueArrivalTime = value;
		}

		private DateTime _currentValueArrivalTime;
		private DateTime CurrentValueArrivalTime
		{
			get => _currentValueArrivalTime;
			set => _currentValueArrivalTime = value;
		}

		private double LastError => Setpoint - LastValue;

		public double CurrentError => Setpoint - CurrentValue;

		/// <summary>
		/// True when the error is exactly zero or its sign flipped since the previous reading; for
		/// example, a last error of 1.5 and a current error of -0.5 give a negative product.
		/// </summary>
		public bool ZeroCrossingDetected => CurrentError == 0 || (LastError * CurrentError) < 0d;

		private double _currentCorrection;
		public double CurrentCorrection
		{
			get => _currentCorrection;
			private set => _currentCorrection = value;
		}


		public double CurrentAbsoluteError => Math.Abs(CurrentError);

		private double _integralCorrection;
		public double IntegralCorrection
		{
			get => _integralCorrection;
			private set => _integralCorrection = value;
		}

		private double _proportionalCorrection;
		public double ProportionalCorrection
		{
			get => _proportionalCorrection;
			private set => _proportionalCorrection = value;
		}

		private double _derivativeCorrection;
		public double DerivativeCorrection
		{
			get => _derivativeCorrection;
			private set => _derivativeCorrection = value;
		}

		public void ResetIntegral() => IntegralCorrection = 0;

		public double NewValueMeasured(double value)
		{
			// On the first call LastValue becomes 0 and the previous arrival time is still
			// DateTime.MinValue, so it is replaced with now, which keeps timeDiff near zero
			// instead of huge.
			LastValue = CurrentValue;
			LastValueArrivalTime = CurrentValueArrivalTime;
			if (LastValueArrivalTime == DateTime.MinValue)
				LastValueArrivalTime = DateTime.UtcNow;
			CurrentValue = value;
			CurrentValueArrivalTime = DateTime.UtcNow;

			TimeSpan secondsSinceLastArrivalSpan = CurrentValueArrivalTime - LastValueArrivalTime;
			double timeDiff = secondsSinceLastArrivalSpan.TotalSeconds;

			double maxantTimeBeetween = 3;

			// Gaps longer than 3 seconds make the integral and derivative terms return zero for
			// this reading.
			var longTimeNoSee = timeDiff > maxantTimeBeetween;


			ProportionalCorrection = CalculateProportionalCorrection();
			IntegralCorrection = CalculateIntegralCorrection(timeDiff, longTimeNoSee);
			DerivativeCorrection = CalculateDerivativeCorrection(timeDiff, longTimeNoSee);

			CurrentCorrection =
				ProportionalCorrection
				+ IntegralCorrection
				+ DerivativeCorrection; ;
			return CurrentCorrection;
		}

		private double CalculateProportionalCorrection()
		{
			if (!Settings.IsProportionalEnabled)
				return 0;
			double curProportionalCorrection = CurrentError * Settings.PGain;
			// Whether to weaken is decided by the previous error, not the current one.
			if (Settings.WeakenProprtionalForSmallDeviations &&
				Math.Abs(LastError) < Settings.ProportionalSmallDeviations)
			{
				return curProportionalCorrection / Settings.ProportionalWeakiningDivider;
			}

			return curProportionalCorrection;
		}
		private double CalculateIntegralCorrection(double timeDiff, bool longTimeNoSee)
		{
			// A zero crossing clears the stored sum, so integration restarts from zero on the next
			// reading.
			if (ZeroCrossingDetected && Settings.ResetIntegralOnZeroCrossing)
			{
				ResetIntegral();
				return 0;
			}

			if (!Settings.IsIntegralEnabled)
			{
				return 0;
			}

			if (longTimeNoSee)
			{
				return 0;
			}

			// Returning zero here is stored as IntegralCorrection, so large deviations also wipe
			// the accumulated sum.
			if (Settings.EnableIntegralOnlyForSmallDeviations && Math.Abs(LastError) > Settings.IntegralSmallDeviationMax)
			{
				return 0;
			}

			// For example, an error of 2 over 0.1 s with IGain 0.5 adds 0.1 to the stored sum.
			double curIntegralCorrection = IntegralCorrection + (CurrentError * timeDiff * Settings.IGain);

			// Clamps to the limit's magnitude while keeping the sum's sign; with a limit of 5, a
			// value of -8 becomes -5.
			if (Math.Abs(Settings.MaxAbsoluteIntegralCorrection) < Math.Abs(curIntegralCorrection))
			{
				curIntegralCorrection = Math.Sign(curIntegralCorrection) *
										Math.Abs(Settings.MaxAbsoluteIntegralCorrection);
			}

			return curIntegralCorrection;
		}

		private double CalculateDerivativeCorrection(double timeDiff, bool longTimeNoSee)
		{
			if (!Settings.IsDifferentialEnabled)
				return 0;

			if (longTimeNoSee)
				return 0;

			// Guards the division below, since equal arrival timestamps would otherwise divide by
			// zero.
			if (timeDiff <= 0)
				return 0;

			if (Settings.DisableDifferentialForSmallDeviations &&
				Math.Abs(LastError) < Settings.DifferentialSmallDeviations)
				return 0;

			// The change in error per second, scaled by DGain, then clamped the same way as the
			// integral.
			double curDerivativeCorrection = Settings.DGain * (CurrentError - LastError) / timeDiff;

			if (Math.Abs(Settings.MaxAbsoluteDifferentialCorrection) < Math.Abs(curDerivativeCorrection))
			{
				curDerivativeCorrection = Math.Sign(curDerivativeCorrection) *
										  Math.Abs(Settings.MaxAbsoluteDifferentialCorrection);
			}

			return curDerivativeCorrection;
		}
	}
}

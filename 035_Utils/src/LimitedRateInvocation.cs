/*
 * Throttles a wrapped action: Do runs it only when no run is in progress and MinInterval has
 * passed since the last run, otherwise silently dropping the request.
 */
using System;

namespace Utils
{
	public class LimitedRateInvocation
	{
		public Action _Action { get; }
		public TimeSpan MinInterval { get; set; } = TimeSpan.FromMilliseconds(100);

		/// <param name="minIntervalBetweenInvocation">if you want instant execution, then set this to TimeSpan.Zero</param>
		public LimitedRateInvocation(Action action, TimeSpan minIntervalBetweenInvocation)
		{
			_Action = action;
			this.MinInterval = minIntervalBetweenInvocation;
		}
		/// <summary>
		/// last invocation UTC
		/// </summary>
		public DateTime LastRealInvocationUTC { get; private set; }
		public DateTime LastInvocationRequestUTC { get; private set; }
		public bool IsInInvocation { get; private set; }
		public void Do()
		{
			LastInvocationRequestUTC = DateTime.UtcNow;

			// The first call always runs, since LastRealInvocationUTC starts at DateTime.MinValue;
			// the IsInInvocation check drops calls the action makes back into Do.
			if (!IsInInvocation && LastInvocationRequestUTC - LastRealInvocationUTC >= MinInterval)
			{
				IsInInvocation = true;
				// Stamped before the action, so the interval counts from each run's start, even if
				// it throws.
				LastRealInvocationUTC = LastInvocationRequestUTC;
				try
				{
					_Action();
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					IsInInvocation = false;
				}
			}
		}

		public void ForceDo()
		{
			// Ignores IsInInvocation but restarts the interval, so a Do soon after is dropped.
			LastRealInvocationUTC = DateTime.UtcNow;
			_Action();
		}
	}
}

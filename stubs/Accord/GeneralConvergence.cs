// Stand-in for Accord.NET's Accord.Math.Convergence.GeneralConvergence (Accord is not served).
using System;

namespace Accord.Math.Convergence
{
    public class GeneralConvergence
    {
        public GeneralConvergence(int numberOfVariables)
        {
            NumberOfVariables = numberOfVariables;
        }

        public int NumberOfVariables { get; }
        public int MaximumEvaluations { get; set; }
        public TimeSpan MaximumTime { get; set; }
        public double AbsoluteFunctionTolerance { get; set; } = 1e-10;

        // Zero for MaximumEvaluations or MaximumTime means no limit of that kind.
        internal bool IsDone(int evaluations, TimeSpan elapsed, double best, double worst)
        {
            return IsLimitReached(evaluations, elapsed) || System.Math.Abs(worst - best) <= AbsoluteFunctionTolerance;
        }

        internal bool IsLimitReached(int evaluations, TimeSpan elapsed)
        {
            return (MaximumEvaluations > 0 && evaluations >= MaximumEvaluations)
                || (MaximumTime > TimeSpan.Zero && elapsed >= MaximumTime);
        }
    }
}

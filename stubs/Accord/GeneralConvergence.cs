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
            if (MaximumEvaluations > 0 && evaluations >= MaximumEvaluations) return true;
            if (MaximumTime > TimeSpan.Zero && elapsed >= MaximumTime) return true;
            return System.Math.Abs(worst - best) <= AbsoluteFunctionTolerance;
        }
    }
}

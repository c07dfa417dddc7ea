// Stand-in for Accord.NET's Accord.Math.Optimization.NelderMead (Accord is not served):
// a bounded Nelder-Mead simplex search with the members that the code base calls.
using System;
using System.Diagnostics;
using System.Linq;
using Accord.Math.Convergence;

namespace Accord.Math.Optimization
{
    public class NelderMead
    {
        public NelderMead(int numberOfVariables)
        {
            NumberOfVariables = numberOfVariables;
            LowerBounds = Enumerable.Repeat(double.NegativeInfinity, numberOfVariables).ToArray();
            UpperBounds = Enumerable.Repeat(double.PositiveInfinity, numberOfVariables).ToArray();
            StepSize = Enumerable.Repeat(1e-5, numberOfVariables).ToArray();
            Solution = new double[numberOfVariables];
            Convergence = new GeneralConvergence(numberOfVariables);
        }

        public int NumberOfVariables { get; }
        public Func<double[], double> Function { get; set; }
        public double[] LowerBounds { get; }
        public double[] UpperBounds { get; }
        public double[] StepSize { get; }
        public GeneralConvergence Convergence { get; set; }
        public double[] Solution { get; private set; }
        public double Value { get; private set; }

        private int evaluations;
        private Stopwatch watch;

        public bool Minimize(double[] values)
        {
            Array.Copy(values, Solution, NumberOfVariables);
            return Minimize();
        }

        // The simplex search is restarted around its best point, each step at least as wide as the
        // last search moved, until a restart no longer lowers the value by more than the
        // tolerance, as a collapsed simplex can stall short of the minimum.
        public bool Minimize()
        {
            watch = Stopwatch.StartNew();
            evaluations = 0;
            Value = double.PositiveInfinity;
            var moved = new double[NumberOfVariables];
            while (true)
            {
                double previous = Value;
                var start = (double[])Solution.Clone();
                Search(moved);
                for (int i = 0; i < moved.Length; i++)
                    moved[i] = System.Math.Abs(Solution[i] - start[i]);
                if (Convergence.IsLimitReached(evaluations, watch.Elapsed)
                    || !(previous - Value > Convergence.AbsoluteFunctionTolerance))
                    return true;
            }
        }

        private void Search(double[] moved)
        {
            int n = NumberOfVariables;
            var simplex = new double[n + 1][];
            var f = new double[n + 1];
            simplex[0] = Clamp((double[])Solution.Clone());
            for (int i = 0; i < n; i++)
            {
                var p = (double[])simplex[0].Clone();
                p[i] += System.Math.Max(StepSize[i] != 0 ? StepSize[i] : 1e-5, moved[i]);
                simplex[i + 1] = Clamp(p);
            }
            for (int i = 0; i <= n; i++)
                f[i] = Evaluate(simplex[i]);

            while (true)
            {
                var order = Enumerable.Range(0, n + 1).OrderBy(i => f[i]).ToArray();
                simplex = order.Select(i => simplex[i]).ToArray();
                f = order.Select(i => f[i]).ToArray();

                if (Convergence.IsDone(evaluations, watch.Elapsed, f[0], f[n]))
                    break;

                var centroid = new double[n];
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                        centroid[j] += simplex[i][j] / n;

                var reflected = Move(centroid, simplex[n], -1);
                double fr = Evaluate(reflected);
                if (fr < f[0])
                {
                    var expanded = Move(centroid, simplex[n], -2);
                    double fe = Evaluate(expanded);
                    if (fe < fr) { simplex[n] = expanded; f[n] = fe; }
                    else { simplex[n] = reflected; f[n] = fr; }
                }
                else if (fr < f[n - 1])
                {
                    simplex[n] = reflected; f[n] = fr;
                }
                else
                {
                    var contracted = fr < f[n] ? Move(centroid, reflected, 0.5) : Move(centroid, simplex[n], 0.5);
                    double fc = Evaluate(contracted);
                    if (fc < System.Math.Min(fr, f[n]))
                    {
                        simplex[n] = contracted; f[n] = fc;
                    }
                    else
                    {
                        for (int i = 1; i <= n; i++)
                        {
                            simplex[i] = Move(simplex[0], simplex[i], 0.5);
                            f[i] = Evaluate(simplex[i]);
                        }
                    }
                }
            }

            Solution = simplex[0];
            Value = f[0];
        }

        private double Evaluate(double[] p)
        {
            evaluations++;
            return Function(p);
        }

        // The point at from + t * (to - from), kept inside the bounds.
        private double[] Move(double[] from, double[] to, double t)
        {
            var p = new double[from.Length];
            for (int i = 0; i < p.Length; i++)
                p[i] = from[i] + t * (to[i] - from[i]);
            return Clamp(p);
        }

        private double[] Clamp(double[] p)
        {
            for (int i = 0; i < p.Length; i++)
                p[i] = System.Math.Max(LowerBounds[i], System.Math.Min(UpperBounds[i], p[i]));
            return p;
        }
    }
}

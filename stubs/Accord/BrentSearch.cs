// Stand-in for Accord.NET's BrentSearch (Accord.Math.Optimization, not served): Brent's method,
// golden-section steps with parabolic interpolation, minimizing a function of one variable
// within [LowerBound, UpperBound].
using System;

namespace Accord.Math.Optimization
{
    public class BrentSearch
    {
        public BrentSearch(Func<double, double> function, double lowerBound, double upperBound, double tol = 1e-6, int maxIterations = 500)
        {
            Function = function;
            LowerBound = lowerBound;
            UpperBound = upperBound;
            Tolerance = tol;
            MaxIterations = maxIterations;
        }

        public Func<double, double> Function { get; }
        public double LowerBound { get; set; }
        public double UpperBound { get; set; }
        public double Tolerance { get; set; }
        public int MaxIterations { get; set; }
        public double Solution { get; private set; }
        public double Value { get; private set; }

        public bool Minimize()
        {
            const double golden = 0.3819660112501051;
            double a = System.Math.Min(LowerBound, UpperBound), b = System.Math.Max(LowerBound, UpperBound);
            double x = a + golden * (b - a), w = x, v = x;
            double fx = Function(x), fw = fx, fv = fx;
            double d = 0, e = 0;
            for (int iteration = 0; iteration < MaxIterations; iteration++)
            {
                double middle = 0.5 * (a + b);
                double tol1 = Tolerance * System.Math.Abs(x) + 1e-10, tol2 = 2 * tol1;
                if (System.Math.Abs(x - middle) <= tol2 - 0.5 * (b - a))
                {
                    break;
                }

                bool golden_step = true;
                if (System.Math.Abs(e) > tol1)
                {
                    double r = (x - w) * (fx - fv), q = (x - v) * (fx - fw), p = (x - v) * q - (x - w) * r;
                    q = 2 * (q - r);
                    if (q > 0) p = -p; else q = -q;
                    if (System.Math.Abs(p) < System.Math.Abs(0.5 * q * e) && p > q * (a - x) && p < q * (b - x))
                    {
                        e = d;
                        d = p / q;
                        double u0 = x + d;
                        if (u0 - a < tol2 || b - u0 < tol2) d = middle > x ? tol1 : -tol1;
                        golden_step = false;
                    }
                }

                if (golden_step)
                {
                    e = (x < middle ? b : a) - x;
                    d = golden * e;
                }

                double u = System.Math.Abs(d) >= tol1 ? x + d : x + (d > 0 ? tol1 : -tol1);
                double fu = Function(u);
                if (fu <= fx)
                {
                    if (u < x) b = x; else a = x;
                    v = w; fv = fw; w = x; fw = fx; x = u; fx = fu;
                }
                else
                {
                    if (u < x) a = u; else b = u;
                    if (fu <= fw || w == x) { v = w; fv = fw; w = u; fw = fu; }
                    else if (fu <= fv || v == x || v == w) { v = u; fv = fu; }
                }
            }

            Solution = x;
            Value = fx;
            return !double.IsNaN(fx);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace ScichartV6Helpers
{
    /// <summary>
    /// Ticks of a log axis: whole decades, or 1-2-5 or 1..9 within each decade, or evenly spaced
    /// round values when the range is narrower than the gaps between those.
    /// </summary>
    public class yLogAxisCalculator
    {
        /// <summary>
        /// Share of the range (in decades) added at each end before the ticks are placed.
        /// </summary>
        public double GrowBy = 0.1;

        /// <summary>
        /// Room along the axis; each unit takes up to 20 ticks, so 0.35 allows 7 and 10 allows 200.
        /// </summary>
        public double availableSpace = 1;

        private static readonly double[][] Mantissas =
        {
            new double[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 },
            new double[] { 1, 2, 5 },
            new double[] { 1 },
        };

        public LogAxisInfo getLogAxisInfo(double min, double max)
        {
            var info = new LogAxisInfo() { min = min, max = max };
            if (!(min > 0) || !(max > min) || double.IsInfinity(max))
                return info;

            var grow = Math.Pow(max / min, GrowBy);
            info.min = min = min / grow;
            info.max = max = max * grow;

            var maxTicks = Math.Max(2, (int)(availableSpace * 20));
            var firstDecade = (int)Math.Floor(Math.Log10(min));
            var lastDecade = (int)Math.Floor(Math.Log10(max));

            var densest = Ticks(Mantissas[0], firstDecade, lastDecade, 1, min, max);
            if (densest.Count < 2)
            {
                info.tics = LinearTicks(min, max, maxTicks);
                return info;
            }

            foreach (var mantissas in Mantissas)
            {
                var tics = Ticks(mantissas, firstDecade, lastDecade, 1, min, max);
                if (tics.Count <= maxTicks)
                {
                    info.tics = tics;
                    return info;
                }
            }

            var decadeStep = NiceStep((double)(lastDecade - firstDecade + 1) / maxTicks);
            info.tics = Ticks(Mantissas[2], firstDecade, lastDecade, (int)decadeStep, min, max);
            return info;
        }

        private static List<double> Ticks(double[] mantissas, int firstDecade, int lastDecade, int decadeStep, double min, double max)
        {
            var tics = new List<double>();
            var start = (int)Math.Floor((double)firstDecade / decadeStep) * decadeStep;
            for (int decade = start; decade <= lastDecade; decade += decadeStep)
                foreach (var m in mantissas)
                {
                    var tic = m * Math.Pow(10, decade);
                    if (tic >= min * (1 - 1e-12) && tic <= max * (1 + 1e-12))
                        tics.Add(tic);
                }
            return tics;
        }

        private static List<double> LinearTicks(double min, double max, int maxTicks)
        {
            var step = NiceStep((max - min) / (maxTicks - 1));
            var first = (long)Math.Ceiling(min / step - 1e-9);
            var last = (long)Math.Floor(max / step + 1e-9);
            return Enumerable.Range(0, (int)(last - first + 1)).Select(i => (first + i) * step).ToList();
        }

        /// <summary>
        /// The smallest of 1, 2, 5 times a power of ten that is not below value.
        /// </summary>
        private static double NiceStep(double value)
        {
            var power = Math.Pow(10, Math.Floor(Math.Log10(value)));
            foreach (var m in new double[] { 1, 2, 5, 10 })
                if (m * power >= value * (1 - 1e-12))
                    return m * power;
            return 10 * power;
        }
    }

    public class LogAxisInfo
    {
        public double min;
        public double max;
        public List<double> tics = new List<double>();
    }
}

/*
 * Supplies major and minor tick positions for a logarithmic Y axis from two yLogAxisCalculator
 * instances. Init configures one for major ticks and the other for minor ticks, which differ only
 * in availableSpace. Both tick methods first pass the visible range through
 * CalculateRangeMinValue. As a result, ticks never start below Max / MaxDynamicRange, the same
 * floor DelayedYScale applies when it ranges a log axis.
 */
using SciChart.Charting.Numerics.TickProviders;
using SciChart.Charting.Visuals.Axes;
using SciChart.Data.Model;
using System.Collections.Generic;
using System;

namespace ScichartV6Helpers
{
    public class CustomLogYTickProvider : TickProvider<double>
    {
        private yLogAxisCalculator calc = new yLogAxisCalculator();
        private yLogAxisCalculator calcMinor = new yLogAxisCalculator();
        public double MaxDynamicRange { get; set; } = 1000000; // 10^6 = 120dB

        public override void Init(SciChart.Charting.Visuals.Axes.IAxisCore axis)
        {
            calc.GrowBy = 0;
            calc.availableSpace = 0.35;
            calcMinor.GrowBy = 0;
            calcMinor.availableSpace = 10;
            base.Init(axis);
        }

        /// <summary>
        /// A minimum at or below zero, or a max/min ratio above MaxDynamicRange, is replaced by Max
        /// / MaxDynamicRange. Example: Max 1000 with Min 0 gives 0.001, and Min 0.0001 (ratio 1e7)
        /// also gives 0.001.
        /// </summary>
        private double CalculateRangeMinValue(DoubleRange visibleRange)
        {
            var minValue = visibleRange.Min;
            if (visibleRange.Min <= 0 || System.Math.Abs((visibleRange.Max / visibleRange.Min)) > MaxDynamicRange)
            {
                minValue = visibleRange.Max / MaxDynamicRange;
            }

            return minValue;
        }

        public override IList<double> GetMajorTicks(IAxisParams axis)
        {
            var visibleRange = (DoubleRange)axis.VisibleRange;
            var minValue = CalculateRangeMinValue(visibleRange);
            
            return calc.getLogAxisInfo(minValue, (visibleRange.Max)).tics;
        }

        public override IList<double> GetMinorTicks(IAxisParams axis)
        {
            var visibleRange = (DoubleRange)axis.VisibleRange;
            var minValue = CalculateRangeMinValue(visibleRange);

            return calcMinor.getLogAxisInfo(minValue, (visibleRange.Max)).tics;
        }
    }
}

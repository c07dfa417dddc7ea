/*
 * Steadies SciChart's automatic Y ranging so small data fluctuations do not make the axis jump.
 * NoiseFriendlyYScale takes a range from either the base viewport manager or a DelayedYScale, then
 * widens any near-flat range to a fixed MinWidth window. DelayedYScale keeps state per Y axis. It
 * applies growth at once, ignores shrinks under 30 percent, and applies larger shrinks only after
 * WaitBeforeDownScaling milliseconds. The exception is the first pass after any X axis visible
 * range change, which it detects by subscribing to each series' X axis once.
 */
using SciChart.Charting.Services;
using SciChart.Charting.ViewportManagers;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LogarithmicAxis;
using SciChart.Data.Model;

namespace ScichartV6Helpers
{
    public class NoiseFriendlyYScale : DefaultViewportManager
    {
        public double MinWidth { get; set; } = 0.1;
        public double IsNoiseLevel { get; set; } = 0.05;
        public bool UseDelayedYScale { get; }
        private DelayedYScale Delayer { get; }

        /// <summary>
        /// Delayer is only created when requested, and OnCalculateNewYRange reads it only under the
        /// same flag.
        /// </summary>
        public NoiseFriendlyYScale(bool useDelayedYScale)
        {
            this.UseDelayedYScale = useDelayedYScale;
            if (useDelayedYScale)
            {
                Delayer = new DelayedYScale();
            }
        }

        protected override IRange OnCalculateNewYRange(IAxis yAxis, RenderPassInfo renderPassInfo)
        {
            IRange r;
            if (UseDelayedYScale)
                r = Delayer.OnCalculateNewYRangeProxy(yAxis, renderPassInfo);
            else
            {
                r = base.OnCalculateNewYRange(yAxis, renderPassInfo);
            }

            if (yAxis.AutoRange != AutoRange.Never && renderPassInfo.PointSeries != null && renderPassInfo.RenderableSeries != null)
            {
                // A range narrower than IsNoiseLevel becomes a window of width MinWidth, with one
                // eighth below r.Min and seven eighths above it. Example: Min 2 with MinWidth 0.1
                // gives 1.9875 to 2.0875.
                if ((double)r.Diff < IsNoiseLevel)
                    return new DoubleRange((double)r.Min - MinWidth / 8, (double)r.Min + MinWidth / 8 * 7);
                else
                    return r;
            } else
                   return r;
        }

       
    }

    public class DelayedYScale : DefaultViewportManager
    {
        public double WaitBeforeDownScaling { get; set; } = 2000;
        public double MaxDynamicRangeForLogScale { get; set; } = 1000000;

        /// <summary>
        /// AxisInfoBag holds the rescale state for each Y axis. XInfo records which X axes already
        /// carry the change handler, so each one is subscribed only once.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<IAxis, AxisInfo> AxisInfoBag = new System.Collections.Generic.Dictionary<IAxis, AxisInfo>();
        private readonly System.Collections.Generic.Dictionary<IAxis, XAxisInfo> XInfo = new System.Collections.Generic.Dictionary<IAxis, XAxisInfo>();

        public DelayedYScale()
        {
        }

        /// <summary>
        /// Any X range change flags every known Y axis, not only those plotted against that X axis.
        /// </summary>
        public void XAxis_VisibleRangeChanged_Internal(object sender, SciChart.Charting.Visuals.Events.VisibleRangeChangedEventArgs e)
        {
            foreach (var pair in this.AxisInfoBag)
            {
                pair.Value.XChanged = true;
            }
        }

        [System.Obsolete("XAxis visible range changes are handled internally.")]
        public void XAxis_VisibleRangeChanged(object sender, 
            SciChart.Charting.Visuals.Events.VisibleRangeChangedEventArgs e)
        {
            // no longer needed, left only for backward compatibility
        }

        /// <summary>
        /// Unites each series' Y extent over its own X axis's visible window. Returns null when no
        /// series has data and an X axis.
        /// </summary>
        private DoubleRange GetVisibleRangeForSeries(RenderPassInfo renderPassInfo)
        {
            double yMin = double.MaxValue;
            double yMax = double.MinValue;
            var anySeries = false;
            foreach (var series in renderPassInfo.RenderableSeries)
            {
                if (series != null && series.DataSeries != null && series.DataSeries.XValues != null && series.XAxis != null)
                {
                    var yRange = series.DataSeries.GetWindowedYRange(series.XAxis.VisibleRange);
                    yMin = System.Math.Min((double)yRange.Min, yMin);
                    yMax = System.Math.Max((double)yRange.Max, yMax);
                    anySeries = true;
                }
            }
            if (!anySeries)
                return null;
            return new DoubleRange(yMin, yMax);
        }

        private IRange<double> CalculateYRangeWithNegativeValuesLogAxis(RenderPassInfo renderPassInfo)
        {
            var nominalRange = GetVisibleRangeForSeries(renderPassInfo);
            // With no usable series, the log axis gets a fixed range of 1 to 10.
            if (nominalRange == null)
                return new DoubleRange(1, 10);
            var minValue = nominalRange.Min;
            // Same floor as CustomLogYTickProvider. Example: Min -3 and Max 500 give a range of
            // 0.0005 to 500.
            if (nominalRange.Min <= 0 || (System.Math.Abs( nominalRange.Max / nominalRange.Min) > MaxDynamicRangeForLogScale))
                minValue = nominalRange.Max / MaxDynamicRangeForLogScale;

            return new DoubleRange(minValue, nominalRange.Max);
        }

        private IRange CalculateYRange(IAxis yAxis, RenderPassInfo renderPassInfo)
        {
            IRange r;
            // Log axes use the clamped series range so non-positive data cannot drag the minimum
            // to zero or below. Other axes use their own calculation.
            if (yAxis is LogarithmicNumericAxis)
            {
                r = CalculateYRangeWithNegativeValuesLogAxis(renderPassInfo);
            } else
                r = yAxis.CalculateYRange(renderPassInfo);

            return r;
        }

        internal IRange OnCalculateNewYRangeProxy(IAxis yAxis, RenderPassInfo renderPassInfo)
        {
            return OnCalculateNewYRange(yAxis, renderPassInfo);
        }
        protected override IRange OnCalculateNewYRange(IAxis yAxis, RenderPassInfo renderPassInfo)
        {
            // State is created on the first pass for each Y axis, with both flags false.
            if (!AxisInfoBag.ContainsKey(yAxis))
            {
                var info = new AxisInfo();
                AxisInfoBag.Add(yAxis, info);
            }

            foreach (var series in renderPassInfo.RenderableSeries)
            {
                if (series != null && series.XAxis != null && !XInfo.ContainsKey(series.XAxis))
                {
                    XAxisInfo info = new XAxisInfo();
                    XInfo.Add(series.XAxis, info);
                    series.XAxis.VisibleRangeChanged += XAxis_VisibleRangeChanged_Internal;
                }
            }

            if (AxisInfoBag[yAxis].XChanged)
            {
                AxisInfoBag[yAxis].XChanged = false;
                return CalculateYRange(yAxis, renderPassInfo); // This will avoid delaying after X change
            }

            var currentRange = yAxis.VisibleRange;
            if (yAxis.AutoRange != AutoRange.Never && renderPassInfo.PointSeries != null && renderPassInfo.RenderableSeries != null)
            {
                var currRange = (double)currentRange.Diff;
                var newRange = CalculateYRange(yAxis, renderPassInfo);

                // The decision depends on the new span divided by the current span. With
                // GrowBy.Max 0.1, a ratio above 1.11 applies the new range at once, 0.7 to 1.11
                // keeps the current range, and below 0.7 the delayed path runs. A zero current
                // span with a nonzero new span gives an infinite ratio, so the new range wins.
                var ratio = (double)newRange.Diff / currRange;
                if (ratio > 1 + yAxis.GrowBy.Max + 0.01)
                {
                    AxisInfoBag[yAxis].WaitingForRescale = false;
                    return newRange; // External zoom
                }
                else if (ratio > 0.7)
                {
                    // Clearing the flag here means a shrink only applies if every pass throughout
                    // the wait stays below 0.7.
                    AxisInfoBag[yAxis].WaitingForRescale = false;
                    return currentRange; // Noise
                }
                else
                {
                    // When WaitBeforeDownScaling is 0 and no wait has started,
                    // StartedWaitingForRescale still holds DateTime's default, so the elapsed time
                    // is huge and the shrink applies immediately. After a rescale,
                    // WaitingForRescale stays true and the timer restarts, so the next shrink
                    // waits a full interval from then.
                    if (AxisInfoBag[yAxis].WaitingForRescale || WaitBeforeDownScaling == 0)
                    {
                        var timeOfWaiting = System.DateTime.UtcNow - AxisInfoBag[yAxis].StartedWaitingForRescale;
                        var isTimeToRescale =
                            timeOfWaiting.TotalMilliseconds > WaitBeforeDownScaling;
                        if (isTimeToRescale)
                        {
                            AxisInfoBag[yAxis].StartedWaitingForRescale = System.DateTime.UtcNow;
                            return newRange; // We waited enough time, update
                        }
                        else
                            return currentRange; // Wait more
                    }
                    else
                    {
                        AxisInfoBag[yAxis].WaitingForRescale = true;
                        AxisInfoBag[yAxis].StartedWaitingForRescale = System.DateTime.UtcNow;
                        return currentRange; // Start waiting
                    }
                }
            }
            else
                return currentRange;
        }

        /// <summary>
        /// XChanged is set by the X range handler and consumed once. WaitingForRescale and
        /// StartedWaitingForRescale time a pending shrink.
        /// </summary>
        private class AxisInfo
        {
            public bool XChanged { get; set; }
            public System.DateTime StartedWaitingForRescale { get; set; }
            public bool WaitingForRescale { get; set; }
        }

        /// <summary>
        /// Has no members; its presence as a value in XInfo only marks an X axis as subscribed.
        /// </summary>
        private class XAxisInfo
        {
        }
    }
}

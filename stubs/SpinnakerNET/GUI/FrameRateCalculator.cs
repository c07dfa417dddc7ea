// Stand-in for the SpinnakerNET camera SDK (a device; not served): a frame rate as the rolling average over
// the last frames, from a clock started when the calculator is made.
using System.Collections.Generic;
using System.Diagnostics;

namespace SpinnakerNET.GUI
{
    public class FrameRateCalculator
    {
        private readonly object sync = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Queue<double> frameTimes = new Queue<double>();
        private readonly int sampleCount;
        private double lastFrameTime;

        public FrameRateCalculator(int sampleCount)
        {
            this.sampleCount = sampleCount;
        }

        public double GetElapsedTimeInMilliseconds() => clock.Elapsed.TotalMilliseconds;

        public void UpdateFrameRate()
        {
            lock (sync)
            {
                lastFrameTime = GetElapsedTimeInMilliseconds();
                frameTimes.Enqueue(lastFrameTime);
                while (frameTimes.Count > sampleCount + 1)
                    frameTimes.Dequeue();
            }
        }

        /// <summary>Frames per second over the last frames; 0 until two frames came.</summary>
        public double GetFrameRate()
        {
            lock (sync)
            {
                if (frameTimes.Count < 2)
                    return 0;
                var span = lastFrameTime - frameTimes.Peek();
                return span > 0 ? (frameTimes.Count - 1) * 1000 / span : 0;
            }
        }
    }
}

/*
 * Internal 1D filter contract: feed timestamped samples, read value and speed estimates, set two
 * parameters, and clear.
 */
using System;

namespace Mint.Sensing
{
    internal interface IFilter1D
    {
        void OnNewData(DateTime timestamp, double value);
        double LastEstimate { get; }
        double LastSpeedEstimate { get; }
        void SetParams(double a, double b);
        void Clear();
    }
}

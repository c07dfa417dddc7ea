/*
 * Builds a motor position curve that maps wavelength to grating angle, using sin(angle) =
 * n·wavelength/(2·groove spacing) with an integer order n. A first pass scans the range in 0.1
 * steps and, wherever n changes, adds a point pair that brackets that interval. A second pass adds
 * linear points every StepSize, ending exactly at EndWavelength.
 */
using System;
using Mint.OpticalSystem;

namespace Garlic
{
    static class GratingCurveCreator
    {
        /// <summary>
        /// Creates a Grating curve.
        /// </summary>
        /// <param name="StepSize">Step size of the calculation of the grating angle</param>
        public static MotorPositionCurve CreateCurve(double StartWavelength, double EndWavelength, double StepSize, double GratingStripsInOneMm, double MaximumGratingAngle)
        {
            MotorPositionCurve Result = new MotorPositionCurve();

            //Calculate if/when the number of gratings change
            int PreviousNumberOfGrating = -1;
            double PreviousGratingAngle = 0.0;
            for (double Wave = StartWavelength; Wave < EndWavelength; Wave = Math.Min(Wave + 0.1, EndWavelength))
            {
                (int NumberOfGratings, double GratingAngle) = CalculateGratingAngle(Wave, GratingStripsInOneMm, MaximumGratingAngle);

                // PreviousNumberOfGrating starts at -1, so the first sample only seeds the
                // previous values and adds no points.
                if (PreviousNumberOfGrating > 0 && PreviousNumberOfGrating != NumberOfGratings)
                {
                    // The pair spans the 0.1 interval where the order changes: the previous angle
                    // at the last sample, then the new angle at the current wavelength.
                    CurvePoint PointA = new CurvePoint(PreviousGratingAngle, Wave - 0.1, CurveFunction.Linear);
                    CurvePoint PointB = new CurvePoint(GratingAngle, Wave, CurveFunction.None);
                    Result.Points.Add(PointA);
                    Result.Points.Add(PointB);
                }

                PreviousNumberOfGrating = NumberOfGratings;
                PreviousGratingAngle = GratingAngle;
            }

            for (double Wave = StartWavelength; Wave <= EndWavelength; Wave = Math.Min(Wave + StepSize, EndWavelength))
            {
                CurvePoint point = new CurvePoint()
                {
                    Input = Wave,
                    Function = CurveFunction.Linear,
                    Output = CalculateGratingAngle(Wave, GratingStripsInOneMm, MaximumGratingAngle).Item2
                };
                Result.Points.Add(point);
                // Math.Min pins Wave at EndWavelength, so without this break the <= condition
                // would stay true forever.
                if (Math.Abs(Wave - EndWavelength) < double.Epsilon)
                    break;
            }

            Result.ConflictOption = PositionConflictOption.Overwrite;

            return Result;
        }

        private static Tuple<int, double> CalculateGratingAngle(double wavelength, double gratingStripesInOneMm, double maximumAngle)
        {
            // Groove spacing in meters: for example, 1200 strips per mm gives about 833e-9 m.
            double gratingDistance = 1.0 / (gratingStripesInOneMm * 1000.0); //meter
            double waveMeters = wavelength * Math.Pow(10, -9);

            // This is the highest order with sine at most 1: with 833 nm spacing and 500 nm,
            // floor(3.33) = 3, so the angle is asin(0.9), about 64.2 degrees.
            int numberOfGratings = (int)Math.Floor(2.0 * gratingDistance / waveMeters);

            double Angle = Math.Asin(numberOfGratings * waveMeters / (2 * gratingDistance)) * 180 / Math.PI;
            // Lowers the order until the angle fits the maximum; order 0 gives 0 degrees.
            while (Angle > maximumAngle)
            {
                numberOfGratings--;
                Angle = Math.Asin(numberOfGratings * waveMeters / (2 * gratingDistance)) * 180 / Math.PI;
            }

            return Tuple.Create(numberOfGratings, Angle);
        }
    }
}

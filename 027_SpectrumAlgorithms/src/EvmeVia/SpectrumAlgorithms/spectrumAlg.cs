/*
 * Analyses a sampled spectrum given as matching arrays of x positions (wavelengths) and
 * intensities. calcSpectrumParams takes the 10th percentile as baseline, finds the maximum, and
 * uses thresholdAndInterpolate to locate the two x positions where the signal crosses a chosen
 * fraction of the height above baseline. calcMassCenter turns those edges, or explicit limits,
 * into an inclusive index range and takes the intensity-weighted mean x. thresholdAndInterpolate
 * reverses its arrays in place during backward searches, so _calcSpectrumParams passes it clones.
 * The unit conversion, smoothing and normalisation helpers stand alone.
 */
using Accord.Math;

using Accord.Statistics;
using System;
using System.Linq;

namespace EvmeVia.SpectrumAlgorithms
{
    #region Simple library functions
    public static class spectrumAlg
    {

      /// <summary>
      /// Maps each position by 1e7/x (nm to cm⁻¹) and recomputes width afterwards, because the
      /// reciprocal reverses order: edges 400 and 600 nm become 25000 and about 16667, so width_Min
      /// holds the larger value and width is about 8333. width_Mid becomes 20000, the reciprocal of
      /// the old midpoint, not the midpoint of the new edges.
      /// </summary>
      public static spectrumParams spectrumParams2cm(spectrumParams spectrumParams_nm)
        {
            spectrumParams spectrumParams_cm = new spectrumParams();
            spectrumParams theseSPectrumParams = spectrumParams_nm;
            spectrumParams_cm.peak = 1e7 / theseSPectrumParams.peak;
            spectrumParams_cm.width_Max = 1e7 / theseSPectrumParams.width_Max;
            spectrumParams_cm.width_Mid = 1e7 / theseSPectrumParams.width_Mid;
            spectrumParams_cm.width_Min = 1e7 / theseSPectrumParams.width_Min;
            spectrumParams_cm.width = Math.Abs(spectrumParams_cm.width_Max - spectrumParams_cm.width_Min);
            spectrumParams_cm.baselineLevelUsed = spectrumParams_nm.baselineLevelUsed;
            return spectrumParams_cm;
        }

        /// <summary>
        /// 1e7/x is its own inverse, so converting to cm and back restores peak and both edges;
        /// width is again an absolute difference.
        /// </summary>
        public static spectrumParams spectrumParams2nm(spectrumParams spectrumParams_cm)
        {
            spectrumParams spectrumParams_nm = new spectrumParams();
            spectrumParams theseSPectrumParams = spectrumParams_cm;
            spectrumParams_nm.peak = 1e7 / theseSPectrumParams.peak;
            spectrumParams_nm.width_Max = 1e7 / theseSPectrumParams.width_Max;
            spectrumParams_nm.width_Mid = 1e7 / theseSPectrumParams.width_Mid;
            spectrumParams_nm.width_Min = 1e7 / theseSPectrumParams.width_Min;
            spectrumParams_nm.width = Math.Abs(spectrumParams_nm.width_Max - spectrumParams_nm.width_Min);
            spectrumParams_nm.baselineLevelUsed = spectrumParams_cm.baselineLevelUsed;

            return spectrumParams_nm;
        }

        /// <summary>
        /// Moving average over 2*boxcarHalfWidth+1 samples, returning an array of the input's
        /// length.
        /// </summary>
        public static double[] smoothSpectrum(double[] spectrumIn, uint boxcarHalfWidth)
        {
            // A half width of 0 returns the input array itself.
            if (boxcarHalfWidth < 1) { return spectrumIn; }
            int boxcarWidth = (int)boxcarHalfWidth * 2 + 1;
            // Padding each end with copies of the edge sample gives every output a full window;
            // First and Last throw on an empty spectrum.
            double[] firstArray = InitializeArray<double>(spectrumIn.First(), (int)boxcarHalfWidth);
            double[] lastArray = InitializeArray<double>(spectrumIn.Last(), (int)boxcarHalfWidth);
            double[] longArray = firstArray.Concat(spectrumIn).Concat(lastArray).ToArray();
            double[] spectrumOut = InitializeArray<double>(0, spectrumIn.Length);

            // Output k averages padded indices k..k+2h. Example with h=1 and [1, 2, 6]: padded [1,
            // 1, 2, 6, 6] gives 4/3, 3 and 14/3.
            for (int i = ((int)boxcarHalfWidth); i < spectrumIn.Length + boxcarHalfWidth; i ++)
            {
                var boxcar = new ArraySegment<double>(longArray, i - (int)boxcarHalfWidth, boxcarWidth);
                spectrumOut[i-(int)boxcarHalfWidth] = boxcar.Sum() / boxcarWidth;
            }
            return spectrumOut;
        }


        /// <summary>
        /// Calculates mass center of spectrum within the width found at cutoffLevel
        /// </summary>
        public static double calcMassCenter(double[] wls, double[] spectrum, double cutoffLevel = 0.1, bool upFromSides = false)
        {
            // When an edge comes back NaN, comparisons with it are false, FindIndex returns -1 and
            // the result is NaN.
            spectrumParams theseParams = calcSpectrumParams(wls, spectrum, cutoffLevel, upFromSides);
            // Takes the first wavelength above each edge, which assumes wls ascending. An edge at
            // the last wavelength takes the last index, as in the overload below.
            int leftCutoffIndex = Array.FindIndex(wls,0,(s) => s > theseParams.width_Min);
            int rightCutoffIndex = Array.FindIndex(wls, 0, (s) => s > theseParams.width_Max);
            if (theseParams.width_Max >= wls.Last())
            {
                rightCutoffIndex = wls.Length - 1;
            }
            if ((leftCutoffIndex == -1) || (rightCutoffIndex == -1))
            {
                return double.NaN;
            }
            return CalculateMassCenterFromToIndex(wls,spectrum,leftCutoffIndex, rightCutoffIndex);
        }


        /// <summary>
        /// fromWl at or below the first wavelength starts at index 0; toWL at or beyond the last
        /// ends at the last index. The right index is the first sample above toWL and is included,
        /// so wls 500, 510, 520 with toWL 505 end at 510. fromWl at or past the last wavelength
        /// yields NaN.
        /// </summary>
        public static double calcMassCenter(double[] wls, double[] spectrum, double fromWl, double toWL)
        {
            int leftCutoffIndex = Array.FindIndex(wls, 0, (s) => s > fromWl);
            int rightCutoffIndex = Array.FindIndex(wls, 0, (s) => s > toWL);
            if (toWL >= wls.Last())
            {
                rightCutoffIndex = wls.Length - 1;
            }
            if (fromWl <= wls[0])
            {
                leftCutoffIndex = 0;
            }
            if ((leftCutoffIndex == -1) || (rightCutoffIndex == -1))
            {
                return double.NaN;
            }
            return CalculateMassCenterFromToIndex(wls, spectrum, leftCutoffIndex, rightCutoffIndex);
        }


        /// <summary>
        /// Intensity-weighted mean of wls over x0..x1 inclusive, with no baseline subtraction: wls
        /// 500, 510 with intensities 1, 3 give (500 + 1530) / 4 = 507.5. An empty range gives 0/0,
        /// which is NaN.
        /// </summary>
        private static double CalculateMassCenterFromToIndex(double[] wls, double[] spectrum, int x0, int x1)
        {
            double sumSpectrum = 0;
            double sumProduct = 0;
            for (int i = x0; i < (x1+1); i++)
            {
                sumProduct += (spectrum[i]) * wls[i];
                sumSpectrum += spectrum[i];
            }
            return sumProduct / sumSpectrum;
        }

        /// <summary>
        /// Sums baseline-subtracted intensities over the index range calcMassCenter derives from
        /// p's edges, per sample and not scaled by spacing; each term is optionally divided by
        /// |wls[i]|.
        /// </summary>
        private static double _CalcPowerInRange(double[] wls, double[] spectrum, double baseline, spectrumParams p, bool divideByWavelength)
        {
            int leftCutoffIndex = Array.FindIndex(wls, 0, (s) => s > p.width_Min);
            int rightCutoffIndex = Array.FindIndex(wls, 0, (s) => s > p.width_Max);
            if (p.width_Max >= wls.Last())
            {
                rightCutoffIndex = wls.Length - 1;
            }
            if ((leftCutoffIndex == -1) || (rightCutoffIndex == -1))
            {
                return double.NaN;
            }

            double powerCalc = 0;
            for (int i = leftCutoffIndex; i < rightCutoffIndex + 1; i++)
            {
                if (divideByWavelength)
                {
                    powerCalc += (spectrum[i] - baseline) / Math.Abs(wls[i]);
                }
                else
                {
                    powerCalc += (spectrum[i] - baseline);
                }
            }

           return (powerCalc);
        }


        /// <summary>
        /// Calculated spectrum parameters, finds peak and width on the level defined by widthLevel
        /// </summary>
        public static spectrumParams calcSpectrumParams(double[] wls, double[] spectrum, double widhthLevel = 0.5, bool upFromSides = false)
        {

            // All is also true for an empty array, which likewise gets all-NaN parameters.
            if (spectrum.All(d => double.IsNaN(d)))
            {
                return new spectrumParams { peak = double.NaN, width = double.NaN, width_Max =double.NaN, width_Mid = double.NaN, baselineLevelUsed = double.NaN, width_Min = double.NaN };
            }

            double baseline = Measures.Quantile(spectrum, 0.10);

            return _calcSpectrumParams(wls, spectrum, widhthLevel, upFromSides, baseline);
        }
        private static spectrumParams _calcSpectrumParams (double[] wls, double[] spectrum, double widhthLevel,bool upFromSides, double minLevel)
        {
            spectrumParams result;
            double[] wls_loc = (double[])wls.Clone();
            double[] spectrum_loc = (double[])spectrum.Clone();
            // Low level for the upFromSides search, halved from widhthLevel when that is 0.1 or
            // less so it stays below the cutoff.
            double leveltoLook = 0.1;
            if (leveltoLook >= widhthLevel)
            {
                leveltoLook = widhthLevel / 2;
            }

            int indexMax;
            double maxValue = Matrix.Max(spectrum_loc, out indexMax);
            double baseline = minLevel;
            // Example: max 100, baseline 10, widthLevel 0.5 give a cutoff of 55.
            double cutOffLevel = (maxValue - baseline) * widhthLevel + baseline;
            result.peak = wls_loc[indexMax];

            double leftXValue, leftEdge, rightEdge;
            // upFromSides descends from the peak on each side to level h, then climbs back toward
            // the peak to the first sample above the cutoff. The edges are therefore the outermost
            // cutoff crossings inside the h region, so side lobes above the cutoff widen the
            // result. The default mode stops at the first drop below the cutoff next to the peak.
            if (upFromSides)
            {
                double h = (maxValue - baseline) * leveltoLook + baseline;
                // i1 is the floored crossing index toward higher indices, i2 toward lower ones;
                // the out values are discarded.
                int i1 = (int)Math.Floor(thresholdAndInterpolate(wls_loc, spectrum_loc, h, indexMax, false, false, out leftXValue));
                int i2 = (int)Math.Floor(thresholdAndInterpolate(wls_loc, spectrum_loc, h, indexMax, false, true, out leftXValue));

                // If either side never falls below h, only peak and baselineLevelUsed are set to
                // numbers.
                if((i1 == -1) || (i2 == -1))
                {
                    result.width = double.NaN;
                    result.width_Min = double.NaN;
                    result.width_Max = double.NaN;
                    result.width_Mid = double.NaN;
                    result.baselineLevelUsed = minLevel;
                    return result;
                }

                if (i1 > i2)
                {
                    leftXValue = thresholdAndInterpolate(wls_loc, spectrum_loc, cutOffLevel, i1, true, true, out rightEdge);
                    leftXValue = thresholdAndInterpolate(wls_loc, spectrum_loc, cutOffLevel, i2, true, false, out leftEdge);
                }
                else
                {
                    leftXValue = thresholdAndInterpolate(wls_loc, spectrum_loc, cutOffLevel, i1, true, true, out leftEdge);
                    leftXValue = thresholdAndInterpolate(wls_loc, spectrum_loc, cutOffLevel, i2, true, false, out rightEdge);
                }

            }
            else
            {

                // The backward search gives the edge at lower indices and the forward search the
                // edge at higher indices.
                leftXValue = thresholdAndInterpolate(wls_loc, spectrum_loc, cutOffLevel, indexMax, false, true, out leftEdge);
                leftXValue = thresholdAndInterpolate(wls_loc, spectrum_loc, cutOffLevel, indexMax, false, false, out rightEdge);

            }

            // A side that never crosses takes the end of wls. The swap then keeps width_Min below
            // width_Max, which matters for descending x.
            if (double.IsNaN(leftEdge)) { leftEdge = wls.First(); }
            if (double.IsNaN(rightEdge)) { rightEdge = wls.Last(); }
            if (leftEdge > rightEdge)
            {
                double s = rightEdge;
                rightEdge = leftEdge;
                leftEdge = s;
            }

            result.width = rightEdge - leftEdge;
            result.width_Min = leftEdge;
            result.width_Max = rightEdge;
            result.width_Mid = (rightEdge + leftEdge) / 2;
            result.baselineLevelUsed = minLevel;
            return result;
        }

        /// <summary>
        /// Searches y from xStart for the first sample above yVal, or below it without
        /// waitTillGreater, toward higher indices or backwards toward lower ones. It interpolates
        /// between that sample and its predecessor in search order. The return value is the
        /// fractional index in the original order, and xVal is the matching x. Example: x 500, 510,
        /// 520, 530, y 0, 2, 6, 10, yVal 4, xStart 3, backwards: returns 1.5 with xVal 515.
        /// </summary>
        public static double thresholdAndInterpolate(double[] x, double[] y, double yVal, int xStart, bool waitTillGreater, bool backwards, out double xVal)
        {
            if (x.Length != y.Length)
            {
                throw new ArgumentException("x and y must be of the same length", "x and y");
            }
            xVal = 0;

            if (backwards)
            {
                // Both later exits reverse the arrays back.
                Array.Reverse(x);
                Array.Reverse(y);
                xStart = x.Length - xStart - 1;
            }
            if (xStart < 0) { xStart = 0; }
            if (xStart > (x.Length - 1)) { xStart = x.Length - 1; }




            int x1;
            if (waitTillGreater)
            {
                x1 = Array.FindIndex(y, xStart, (s) => s > yVal);
            }
            else
            {
                x1 = Array.FindIndex(y, xStart, (s) => s < yVal);
            }



            // When the hit is at xStart, x0 was never tested. A hit at the very first element has
            // no predecessor and counts as no hit.
            int x0 = x1 - 1;

            if ((x1 == -1) || (x0 == -1))
            {
                xVal = double.NaN;
                if (backwards)
                {
                    Array.Reverse(x);
                    Array.Reverse(y);
                }
                return -1;
            }

            // The first step solves for the fractional index where the segment reaches yVal; the
            // second maps that index linearly onto x.
            double xOut = findXfromY2D(x0, x1, y[x0], y[x1], yVal);
            xVal = findXfromY2D(x[x0], x[x1], x0, x1, xOut);

            if (backwards)
            {
                // Mirrors the index back: in 4 samples, reversed 1.5 becomes 4 - 1.5 - 1 = 1.5.
                xOut = x.Length - xOut - 1;
                Array.Reverse(x);
                Array.Reverse(y);
            }

            return xOut;
        }

        /// <summary>
        /// Solves the line through (x0, y0) and (x1, y1) for x at yVal. Equal y0 and y1 give zero
        /// slope and an infinite or NaN result.
        /// </summary>
        public static double findXfromY2D(double x0, double x1, double y0, double y1, double yVal)
        {
            double a = (y1 - y0) / (x1 - x0);
            double b = y0 - a * x0;

            return (yVal - b) / a;
        }

        public static double findYfromX2D(double x0, double x1, double y0, double y1, double xVal)
        {
            double a = (y1 - y0) / (x1 - x0);
            double b = y0 - a * x0;

            return xVal * a + b;
        }

        /// <summary>
        /// Linear map to 0..1: [2, 4, 6] becomes [0, 0.5, 1]. A constant array gives 0/0, so every
        /// element is NaN.
        /// </summary>
        public static double[] normalizeArray(double[] x)
        {
            double min = Matrix.Min(x);
            double max = Matrix.Max(x);

            x = Elementwise.Subtract(x, min);
            x = Elementwise.Divide(x, max - min);
            return x;
        }

        /// <summary>
        /// Divides by the maximum without shifting: [2, 4, 8] becomes [0.25, 0.5, 1].
        /// </summary>
        public static double[] NormalizeArrayMinTo1(double[] x)
        {
            double max = Matrix.Max(x);

            x = Elementwise.Divide(x, max);
            return x;
        }
        public static T[] InitializeArray<T>(T val, int length)
        {
            T[] array = new T[length];
            for (int i = 0; i < length; i++)
            {
                array[i] = val;
            }
            return array;
        }

        /// <summary>
        /// peak is the x of the largest sample; width_Min and width_Max are the edges, width_Mid
        /// their midpoint and width their distance, all in x units. baselineLevelUsed is the
        /// baseline the levels were measured from.
        /// </summary>
        public struct spectrumParams
        {
            public double peak;
            public double width;
            public double width_Min;
            public double width_Mid;
            public double width_Max;
            public double baselineLevelUsed;
        }

    }
    #endregion

}

/*
 * Measures a beam's centre, widths and orientation in a camera frame, either from iterated second
 * moments or by fitting a rotated 2D Gaussian. The moment path subtracts a background estimated
 * from the four frame corners, then recomputes moments inside a window of three sigmas around the
 * last centroid. The window lives in the Mask properties that GaussFit also scores its fit in. The
 * fit result is kept to seed the next fit until Reset or an Iso run clears it. The first array
 * index is the row, so MaskStartX and MaskEndX bound rows and pair with MeanY.
 */
namespace EvmeVia.Software
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using Accord.Math;
    using Accord.Math.Optimization;

    public partial class BeamProfiling
    {
        /// <summary>
        /// Set from the darkest corner by the moment path, and overwritten with the fitted offset
        /// by CalculateBeamParameters.
        /// </summary>
        public double BackgroundAverageOffset { get; set; }
        public double BackgroundThreshold { get; private set; }
        private double BackgroundSampleSampleRatio { get; set; } = 0.05;
        private double BackgroundMultiplierForThreshold { get; set; } = 2; // where multiplier > 1
        public double BackgroundOffset { get; set; } = 0;
        /// <summary>
        /// Half-size of the moment window, in sigmas, on each side of the centroid.
        /// </summary>
        private double DistanceCoefficient { get; set; } = 3; // 3 * RMS
        
        /// <summary>
        /// lengthX is the frame height (first index) and lengthY its width; countX and countY are
        /// the truncated corner block sides, e.g. a height of 480 gives 24 rows.
        /// </summary>
        private int lengthX, lengthY, countX, countY;

        private double[] cornerAverages = new double[4];

        [Obsolete]
        private double[,] mask;
        /// <summary>
        /// Background-subtracted frames written by SelectIlluminatedPixels and read by the moment
        /// passes; because their size is fixed at construction, every frame must match it.
        /// </summary>
        private double[,] data;
        private byte[,] dataByte;
        /// <summary>
        /// Last Gaussian fit and its peak, which GaussFit uses as its start; null means the next
        /// fit starts from a moment estimate.
        /// </summary>
        private BeamParameters lastGaussFitParameters;
        private double? lastAmplitude;

        public BeamProfiling(int width, int height)
        {

            this.lengthX = height;
            this.lengthY = width;
            this.countX = (int)(this.lengthX * this.BackgroundSampleSampleRatio);
            this.countY = (int)(this.lengthY * this.BackgroundSampleSampleRatio);

            this.mask = new double[this.lengthX, this.lengthY];
            this.data = new double[this.lengthX, this.lengthY];
            this.dataByte = new byte[this.lengthX, this.lengthY];
        }

        public List<BeamProfilingMode> BeamProfilingModes = new List<BeamProfilingMode> { BeamProfilingMode.Iso, BeamProfilingMode.Gauss };

        public BeamParameters GetBeamParameters(BeamProfilingMode mode, object beamProfilingArguments)
        {
            switch (mode)
            {
                case BeamProfilingMode.Iso:
                    var isoArguments = beamProfilingArguments as IsoBeamProfilingArguments;
                    // The arguments object must be the type that matches the mode, since any other
                    // type leaves the as cast null.
                    return this.IterativeIso(isoArguments.Matrix, isoArguments.Histogram);
                case BeamProfilingMode.Gauss:
                    var gaussArguments = beamProfilingArguments as GaussBeamProfilingArguments;
                    return this.GaussFit(gaussArguments.Matrix, gaussArguments.Histogram);
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Forces the next GaussFit to seed itself from a fresh moment estimate and a histogram
        /// percentile.
        /// </summary>
        public void Reset()
        {
            this.lastGaussFitParameters = null;
            this.lastAmplitude = null;
        }

        public class BaseBeamProfilingArguments
        {
            public double[,] Matrix;
            public int[] Histogram;
        }

        public class IsoBeamProfilingArguments : BaseBeamProfilingArguments
        {
        }

        public class GaussBeamProfilingArguments : BaseBeamProfilingArguments
        {
        }

        /// <summary>
        /// Returns the first intensity past the point where the running sum of intensity times
        /// count reaches the given fraction of the total. Example: counts 0, 2, 1 at intensities 0,
        /// 1, 2 total 4; for 0.95 the running sum goes 0, 2, 4 and 3 is returned.
        /// </summary>
        private int GetPercentileFromHistogram(int[] histogram, double percentile)
        {
            // Clamping keeps the target at or below the total; with 0 the loop never runs and 0 is
            // returned.
            if (percentile > 1) percentile = 1;
            if (percentile < 0) percentile = 0;

            var sum = histogram.Select((ix, iy) => ix * iy).Sum();
            var crSum = 0;
            var intensity = 0;
            while (crSum < sum * percentile)
            {
                crSum += intensity * histogram[intensity++];
            }

            return intensity;
        }

        /// <summary>
        /// Minimises a residual between fun and matrix with Nelder-Mead, then turns the best
        /// parameter vector into BeamParameters through beamParametersCalculator. The residual
        /// covers only the current Mask window, sampled every decimation pixels in both directions,
        /// so the Mask properties must be set before the call.
        /// </summary>
        public BeamParameters GeneralTwoDimensionalFunctionFit(
            TwoDimensionalFunctionValue fun,
            IndexMappingFunction xMapping,
            IndexMappingFunction yMapping,
            AdjustSolver adjustSolver,
            BeamParameterCalculator beamParametersCalculator,
            double[] initPars,
            double[,] matrix,
            int[] histogram,
            int decimation = 1)
        {
            int parametersLength = initPars.Length;

            // The cost is the root of the summed squared residuals divided by the sample count;
            // the model gets x from the column index and y from the row index.
            var diff = new Func<double[], double>(par => {
                double sum = 0;
                double val = 0;
                int cnt = 0;
                for (int ix = this.MaskStartX; ix < this.MaskEndX; ix += decimation)
                {
                    for (int iy = this.MaskStartY; iy < this.MaskEndY; iy += decimation)
                    {
                        val = fun.Invoke(xMapping(iy), yMapping(ix), par);

                        // Infinite model values are forced to positive infinity, so such a
                        // parameter set gets an infinite cost.
                        if (double.IsInfinity(val) || double.IsNegativeInfinity(val)) val = double.PositiveInfinity;

                        sum += Math.Pow(matrix[ix, iy] - val, 2);
                        cnt++;
                    }
                }

                return Math.Sqrt(sum) / cnt;
            });

			var solver = new NelderMead(parametersLength)
			{
                Function = diff
			};

            adjustSolver(solver);

            try
            {
				solver.Convergence = new Accord.Math.Convergence.GeneralConvergence(parametersLength)
				{
                    MaximumEvaluations = 5000,
					MaximumTime = TimeSpan.FromMilliseconds(0)
				};
				solver.Minimize(initPars);
            }
            catch (Exception exception)
            {
                // A failure is only traced, and the code below still reads whatever Solution the
                // solver holds.
                Trace.WriteLine("Gauss beam profiler " + exception.Message);
            }

            var result = solver.Solution.Select(ix => ix).ToList().ToArray();
            return beamParametersCalculator.Invoke(result);
        }

        /// <summary>
        /// Rotated Gaussian offset + peak * exp(-(a dx^2 + b dy^2 + c dx dy)), where a, b and c are
        /// pars[2..4] scaled by 1e-6, so a solver step of 0.1 moves a coefficient by 1e-7. Example:
        /// pars[2] = 1000 gives a = 0.001, and 10 pixels off centre in x the value is offset +
        /// 0.905 * peak. The cap at offset + peak only binds when the quadratic form is negative.
        /// </summary>
        private static double GaussFunctionValue(double x, double y, double[] pars)
        {
            double mult1 = pars[2] * 1e-6;
            double mult2 = pars[3] * 1e-6;
            double mult3 = pars[4] * 1e-6;
            double val = pars[6] + pars[5] * Math.Exp(-(mult1 * (x - pars[0]) * (x - pars[0]) + mult2 * (y - pars[1]) * (y - pars[1]) + mult3 * (x - pars[0]) * (y - pars[1])));

            if (val < pars[6] + pars[5]) return val;
            return pars[6] + pars[5];
        }

        public delegate void AdjustSolver(NelderMead solver);
        public delegate double IndexMappingFunction(int index);
        public delegate double TwoDimensionalFunctionValue(double x, double y, double[] parameters);
        public delegate BeamParameters BeamParameterCalculator(double[] parameters);

        public enum BeamProfilingMode
        {
            Iso,
            Gauss
        }

        private int MaxPointsPerFitDimension { get; set; } = 30;
        public int DecimationForGauss { get; set; } = 50;

#region Byte Processing
#region Beam Profiling
        /// <summary>
        /// Computes the weighted centroid, second moments and principal-axis widths inside rows
        /// [maskStartX, maskEndX) and columns [maskStartY, maskEndY). Here iy walks rows and ix
        /// walks columns, so MeanX is a column position. An end at or beyond the frame edge is
        /// pulled in to length minus one.
        /// </summary>
        public BeamParameters GeneralIso(byte[,] matrix, int maskStartX, int maskEndX, int maskStartY, int maskEndY)
        {
            double meanX = 0;
            double meanY = 0;
            double sumZ = 0;
            double sigmaX = 0;
            double sigmaY = 0;
            double sigmaXYSquared = 0;

            maskStartX = maskStartX >= 0 ? maskStartX : 0;
            maskEndX = maskEndX < this.lengthX ? maskEndX : this.lengthX - 1;
            maskStartY = maskStartY >= 0 ? maskStartY : 0;
            maskEndY = maskEndY < this.lengthY ? maskEndY : this.lengthY - 1;
            
            for (int iy = maskStartX; iy < maskEndX; iy ++)
            {
                for (int ix = maskStartY; ix < maskEndY; ix ++)
                {
                    meanX += matrix[iy, ix] * ix;
                    meanY += matrix[iy, ix] * iy;
                    sumZ += matrix[iy, ix];
                }
            }

            // With no signal the divisor becomes 1, so the means and sigmas come out as 0.
            if (sumZ == 0) sumZ = 1;
            meanX /= sumZ;
            meanY /= sumZ;

            for (int iy = maskStartX; iy < maskEndX; iy ++)
            {
                for (int ix = maskStartY; ix < maskEndY; ix ++)
                {
                    sigmaX += matrix[iy, ix] * (ix - meanX) * (ix - meanX);
                    sigmaY += matrix[iy, ix] * (iy - meanY) * (iy - meanY);
                    // SigmaXYSquared holds the mixed moment, the weighted mean of (x - meanX)(y -
                    // meanY), not a square.
                    sigmaXYSquared += matrix[iy, ix] * (ix - meanX) * (iy - meanY);
                }
            }

            sigmaX = Math.Sqrt(sigmaX / sumZ);
            sigmaY = Math.Sqrt(sigmaY / sumZ);
            sigmaXYSquared /= sumZ;

            // Math.Sign gives 0 for equal sigmas, which makes primary and secondary equal.
            // Example: sigmaX 4, sigmaY 3 and cross term 0 give sign 1 and inner root 7, so
            // primary = 2*sqrt(2)*sqrt(32) = 16 and secondary = 12.
            double sign = Math.Sign(sigmaX * sigmaX - sigmaY * sigmaY);
            double primary = 2 * Math.Sqrt(2)
                                * Math.Sqrt(sigmaX * sigmaX + sigmaY * sigmaY 
                                    + sign * Math.Sqrt(Math.Pow(sigmaX * sigmaX - sigmaY * sigmaY, 2) + 4 * sigmaXYSquared * sigmaXYSquared));
            double secondary = 2 * Math.Sqrt(2)
                                * Math.Sqrt(sigmaX * sigmaX + sigmaY * sigmaY 
                                    - sign * Math.Sqrt(Math.Pow(sigmaX * sigmaX - sigmaY * sigmaY, 2) + 4 * sigmaXYSquared * sigmaXYSquared));

            // Phi, half the arctangent of 2 * cross / (sigmaX^2 - sigmaY^2), lies between -pi/4
            // and pi/4 when defined; dividing by 4 turns the widths back into sigmas, e.g. a round
            // beam of sigma 3 gives 12 / 4 = 3.
            return new BeamParameters()
            {
                MeanX = meanX,
                MeanY = meanY,
                SigmaX = sigmaX,
                SigmaY = sigmaY,
                SigmaXYSquared = sigmaXYSquared,
                Phi = 0.5 * Math.Atan(2 * sigmaXYSquared / (sigmaX * sigmaX - sigmaY * sigmaY)),
                SigmaPrimary = primary / 4,
                SigmaSecondary = secondary / 4
            };
        }

        /// <summary>
        /// Clears the stored Gaussian fit and builds dataByte. It then takes moments over the whole
        /// frame, and again repeatedly over a window around the latest result. The final window
        /// stays in the Mask properties.
        /// </summary>
        public BeamParameters IterativeIso(byte[,] matrix, int[] histogram)
        {
            this.lastGaussFitParameters = null;

            this.SelectIlluminatedPixels(matrix, histogram);

            var result = this.GeneralIso(this.dataByte, 0, this.lengthX, 0, this.lengthY);
            BeamParameters result0;
            int iterationsCount = 0;
            // The mask is redrawn at plus or minus DistanceCoefficient sigma around the latest
            // centroid until centre and sigmas repeat exactly, or for at most 50 passes when the
            // result oscillates.
            do
            {
                // The row window comes from MeanY and SigmaY because the first index is the row;
                // e.g. MeanY 100 and SigmaY 10 give rows 70 to 130, end exclusive.
                this.MaskStartX = (int)(result.MeanY - this.DistanceCoefficient * result.SigmaY);
                this.MaskEndX = (int)(result.MeanY + this.DistanceCoefficient * result.SigmaY);
                this.MaskStartY = (int)(result.MeanX - this.DistanceCoefficient * result.SigmaX);
                this.MaskEndY = (int)(result.MeanX + this.DistanceCoefficient * result.SigmaX);

                this.MaskStartX = this.MaskStartX >= 0 ? this.MaskStartX : 0;
                this.MaskEndX = this.MaskEndX < this.lengthX ? this.MaskEndX : this.lengthX - 1;
                this.MaskStartY = this.MaskStartY >= 0 ? this.MaskStartY : 0;
                this.MaskEndY = this.MaskEndY < this.lengthY ? this.MaskEndY : this.lengthY - 1;

                // Snapshot taken before recomputing; since the same window always yields the same
                // moments, the loop ends one pass after the window stops moving.
                result0 = new BeamParameters(result);
                result = this.GeneralIso(this.dataByte, this.MaskStartX, this.MaskEndX, this.MaskStartY, this.MaskEndY);
            } while (!result.Equals(result0) && ++iterationsCount < 50);

            return result;
        }
#endregion
        /// <summary>
        /// Takes the background from the darkest corner block and sets the threshold. It writes
        /// background-subtracted pixels into dataByte, zeroing those at or below the threshold.
        /// Example: corner averages 10, 12, 11, 15 with BackgroundOffset 0 give background 10 and
        /// threshold 20, so 50 becomes 40 and 18 becomes 0.
        /// </summary>
        private void SelectIlluminatedPixels(byte[,] matrix, int[] histogram)
        {
            int histogramThresh = -1;
            if (histogram != null)
            {
                // The 95% intensity-weighted percentile serves as an upper cap on the threshold.
                histogramThresh = this.GetPercentileFromHistogram(histogram, 0.95);
            }

            for (int i = 0; i < 4; i ++) this.cornerAverages[i] = 0;

            for (int ix = 0; ix < this.countX; ix ++)
            {
                for (int iy = 0; iy < this.countY; iy ++)
                {
                    this.cornerAverages[0] += matrix[ix, iy];
                    this.cornerAverages[1] += matrix[ix, this.lengthY - iy - 1];
                    this.cornerAverages[2] += matrix[this.lengthX - ix - 1, this.lengthY - iy - 1];
                    this.cornerAverages[3] += matrix[this.lengthX - ix - 1, iy];
                }
            }

            // The smallest corner sum is used, so a beam reaching into one corner does not raise
            // the background.
            this.BackgroundAverageOffset = this.cornerAverages.OrderBy(ix => ix).ToArray()[0] / (this.countX * this.countY);
            double tempThresh = this.BackgroundAverageOffset * this.BackgroundMultiplierForThreshold + this.BackgroundOffset;

            if (histogramThresh != -1 && tempThresh > histogramThresh)
            {
                tempThresh = histogramThresh + this.BackgroundOffset;
            }

            this.BackgroundThreshold = tempThresh;

            for (int ix = 0; ix < this.lengthX; ix ++)
            {
                for (int iy = 0; iy < this.lengthY; iy ++)
                {
                    this.dataByte[ix, iy] = (byte)((matrix[ix, iy] > tempThresh) ? matrix[ix, iy] - this.BackgroundAverageOffset : 0);
                }
            }
        }
#endregion

#region Double Processing
#region Beam Profiling
        /// <summary>
        /// Same moment computation as the byte overload, except that here ix walks rows and iy
        /// walks columns; MeanX is still the column position.
        /// </summary>
        public BeamParameters GeneralIso(double[,] matrix, int maskStartX, int maskEndX, int maskStartY, int maskEndY)
        {
            double meanX = 0;
            double meanY = 0;
            double sumZ = 0;
            double sigmaX = 0;
            double sigmaY = 0;
            double sigmaXYSquared = 0;

            maskStartX = maskStartX >= 0 ? maskStartX : 0;
            maskEndX = maskEndX < this.lengthX ? maskEndX : this.lengthX - 1;
            maskStartY = maskStartY >= 0 ? maskStartY : 0;
            maskEndY = maskEndY < this.lengthY ? maskEndY : this.lengthY - 1;
            
            for (int ix = maskStartX; ix < maskEndX; ix ++)
            {
                for (int iy = maskStartY; iy < maskEndY; iy ++)
                {
                    meanX += matrix[ix, iy] * iy;
                    meanY += matrix[ix, iy] * ix;
                    sumZ += matrix[ix, iy];
                }
            }

            if (sumZ == 0) sumZ = 1;
            meanX /= sumZ;
            meanY /= sumZ;

            for (int ix = maskStartX; ix < maskEndX; ix ++)
            {
                for (int iy = maskStartY; iy < maskEndY; iy ++)
                {
                    sigmaX += matrix[ix, iy] * (iy - meanX) * (iy - meanX);
                    sigmaY += matrix[ix, iy] * (ix - meanY) * (ix - meanY);
                    sigmaXYSquared += matrix[ix, iy] * (iy - meanX) * (ix - meanY);
                }
            }

            sigmaX = Math.Sqrt(sigmaX / sumZ);
            sigmaY = Math.Sqrt(sigmaY / sumZ);
            sigmaXYSquared /= sumZ;

            double sign = Math.Sign(sigmaX * sigmaX - sigmaY * sigmaY);
            double primary = 2 * Math.Sqrt(2)
                                * Math.Sqrt(sigmaX * sigmaX + sigmaY * sigmaY 
                                    + sign * Math.Sqrt(Math.Pow(sigmaX * sigmaX - sigmaY * sigmaY, 2) + 4 * sigmaXYSquared * sigmaXYSquared));
            double secondary = 2 * Math.Sqrt(2)
                                * Math.Sqrt(sigmaX * sigmaX + sigmaY * sigmaY 
                                    - sign * Math.Sqrt(Math.Pow(sigmaX * sigmaX - sigmaY * sigmaY, 2) + 4 * sigmaXYSquared * sigmaXYSquared));

            return new BeamParameters()
            {
                MeanX = meanX,
                MeanY = meanY,
                SigmaX = sigmaX,
                SigmaY = sigmaY,
                SigmaXYSquared = sigmaXYSquared,
                Phi = 0.5 * Math.Atan(2 * sigmaXYSquared / (sigmaX * sigmaX - sigmaY * sigmaY)),
                SigmaPrimary = primary / 4,
                SigmaSecondary = secondary / 4
            };
        }

        public BeamParameters IterativeIso(double[,] matrix, int[] histogram)
        {
            this.lastGaussFitParameters = null;

            this.SelectIlluminatedPixels(matrix, histogram);

            var result = this.GeneralIso(this.data, 0, this.lengthX, 0, this.lengthY);
            BeamParameters result0;
            int iterationsCount = 0;
            do
            {
                this.MaskStartX = (int)(result.MeanY - this.DistanceCoefficient * result.SigmaY);
                this.MaskEndX = (int)(result.MeanY + this.DistanceCoefficient * result.SigmaY);
                this.MaskStartY = (int)(result.MeanX - this.DistanceCoefficient * result.SigmaX);
                this.MaskEndY = (int)(result.MeanX + this.DistanceCoefficient * result.SigmaX);

                this.MaskStartX = this.MaskStartX >= 0 ? this.MaskStartX : 0;
                this.MaskEndX = this.MaskEndX < this.lengthX ? this.MaskEndX : this.lengthX - 1;
                this.MaskStartY = this.MaskStartY >= 0 ? this.MaskStartY : 0;
                this.MaskEndY = this.MaskEndY < this.lengthY ? this.MaskEndY : this.lengthY - 1;

                result0 = new BeamParameters(result);
                result = this.GeneralIso(this.data, this.MaskStartX, this.MaskEndX, this.MaskStartY, this.MaskEndY);
            } while (!result.Equals(result0) && ++iterationsCount < 50);

            return result;
        }
#endregion
        /// <summary>
        /// Same darkest-corner background and threshold as the byte overload, but the subtracted
        /// values are kept as doubles in data, without truncation.
        /// </summary>
        private void SelectIlluminatedPixels(double[,] matrix, int[] histogram)
        {
            int histogramThresh = -1;
            if (histogram != null)
            {
                histogramThresh = this.GetPercentileFromHistogram(histogram, 0.95);
            }

            for (int i = 0; i < 4; i ++) this.cornerAverages[i] = 0;

            for (int ix = 0; ix < this.countX; ix ++)
            {
                for (int iy = 0; iy < this.countY; iy ++)
                {
                    this.cornerAverages[0] += matrix[ix, iy];
                    this.cornerAverages[1] += matrix[ix, this.lengthY - iy - 1];
                    this.cornerAverages[2] += matrix[this.lengthX - ix - 1, this.lengthY - iy - 1];
                    this.cornerAverages[3] += matrix[this.lengthX - ix - 1, iy];
                }
            }

            this.BackgroundAverageOffset = this.cornerAverages.OrderBy(ix => ix).ToArray()[0] / (this.countX * this.countY);
            double tempThresh = this.BackgroundAverageOffset * this.BackgroundMultiplierForThreshold + this.BackgroundOffset;
            histogramThresh = (int)Math.Round(this.BackgroundAverageOffset * this.BackgroundMultiplierForThreshold + this.BackgroundOffset);

            if (histogramThresh != -1 && tempThresh > histogramThresh)
            {
                tempThresh = histogramThresh + this.BackgroundOffset;
            }

            this.BackgroundThreshold = tempThresh;

            double tempData;
            for (int ix = 0; ix < this.lengthX; ix ++)
            {
                for (int iy = 0; iy < this.lengthY; iy ++)
                {
                    tempData = (matrix[ix, iy] > tempThresh) ? matrix[ix, iy] - this.BackgroundAverageOffset : 0;
                    this.data[ix, iy] = tempData;
                }
            }
        }
#endregion

        /// <summary>
        /// Converts a fitted vector back into beam parameters. As side effects it stores the fitted
        /// offset in BackgroundAverageOffset, and keeps the peak and the result to seed the next
        /// GaussFit. Phi is half the arctangent of c / (a - b), and sigmaX and sigmaY recover the
        /// widths along the rotated axes. Example: scaled a = 0.03125, b = 0.125, c = 0 give phi 0,
        /// sigmaX 4 and sigmaY 2.
        /// </summary>
        private BeamParameters CalculateBeamParameters(double[] par)
        {
            this.BackgroundAverageOffset = par[6];
            double mult1 = par[2] * 1e-6;
            double mult2 = par[3] * 1e-6;
            double mult3 = par[4] * 1e-6;

            double phi = 0.5 * Math.Atan(mult3 / (mult1 - mult2));
            double sigmaX = Math.Sqrt(Math.Abs(Math.Cos(2 * phi) / 2 / (mult1 * Math.Cos(phi) * Math.Cos(phi) - mult2 * Math.Sin(phi) * Math.Sin(phi))));
            double sigmaY = Math.Sqrt(Math.Abs(Math.Cos(2 * phi) / 2 / (-mult1 * Math.Sin(phi) * Math.Sin(phi) + mult2 * Math.Cos(phi) * Math.Cos(phi))));
            double sigmaXY = mult3 / (mult3 * mult3 - 4 * mult1 * mult2);

            double sign = Math.Sign(sigmaX * sigmaX - sigmaY * sigmaY);

            // With no cross term under the inner root, sign times that root equals sigmaX^2 -
            // sigmaY^2, so SigmaPrimary comes out equal to sigmaX and SigmaSecondary equal to
            // sigmaY.
            double p = 2 * Math.Sqrt(2) * Math.Sqrt(sigmaX * sigmaX + sigmaY * sigmaY + sign * Math.Sqrt(Math.Pow(sigmaX * sigmaX - sigmaY * sigmaY, 2)));
            double s = 2 * Math.Sqrt(2) * Math.Sqrt(sigmaX * sigmaX + sigmaY * sigmaY - sign * Math.Sqrt(Math.Pow(sigmaX * sigmaX - sigmaY * sigmaY, 2)));

            var parameters = new BeamParameters()
            {
                MeanX = par[0],
                MeanY = par[1],
                SigmaX = sigmaX,
                SigmaY = sigmaY,
                SigmaXYSquared = sigmaXY,
                Phi = phi,
                SigmaPrimary = p / 4,
                SigmaSecondary = s / 4
            };

            this.lastAmplitude = par[5];
            this.lastGaussFitParameters = new BeamParameters(parameters);
            return parameters;
        }
    }
}

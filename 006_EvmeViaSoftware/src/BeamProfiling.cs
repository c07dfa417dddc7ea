/*
 * Runs the Gaussian fit: GaussFit picks a window and a starting vector, either from a fresh moment
 * estimate or from the previous fit. It passes them to GeneralTwoDimensionalFunctionFit, then
 * checks the fitted centre against the window. The window is shared with the moment code, and the
 * sampling step is derived from it before every fit.
 */
namespace EvmeVia.Software
{
    using System;
    using Accord.Math;
    using Accord.Math.Optimization;

    public partial class BeamProfiling
    {
        /// <summary>
        /// Row bounds (X) and column bounds (Y) of the current window; only this class sets them,
        /// while the fit cost and ParametersMakeSense read them.
        /// </summary>
        public int MaskStartX { get; private set; }
        public int MaskEndX { get; private set; }
        public int MaskStartY { get; private set; }
        public int MaskEndY { get; private set; }

        /// <summary>
        /// Smallest step that leaves at most MaxPointsPerFitDimension samples along each window
        /// side, by integer division; e.g. a 100-pixel side gives 33 at step 3 and 25 at step 4, so
        /// 4 is returned.
        /// </summary>
        private int GetOptimalDecimation()
        {
            int multiplier = 1;
            while ((MaskEndY - MaskStartY) / multiplier > MaxPointsPerFitDimension || (MaskEndX - MaskStartX) / multiplier > MaxPointsPerFitDimension)
            {
                multiplier++;
            }

            return multiplier;
        }

        // pars
        // 0 - x
        // 1 - y
        // 2 - 0.5*(cos(phi)^2/wx^2 + sin(phi)^2/wy^2)
        // 3 - 0.5*(sin(phi)^2/wx^2 + cos(phi)^2/wy^2)
        // 4 - 0.5*(sin(2*phi)*(1/wx^2 - 1/wy^2))
        // 5 - peak
        // 6 - offset
        public BeamParameters GaussFit(double[,] matrix, int[] histogram)
        {
            double[] initPars = new double[7];

            BeamParameters initPrm;
            if (lastGaussFitParameters == null)
            {
                // With no earlier fit, the moment estimate supplies both the start and its final
                // window, which is then widened by 20% of its size on every side, e.g. 60 rows
                // grow by 12 at each end.
                initPrm = new BeamParameters(IterativeIso(matrix, histogram));

                int h = this.MaskEndX - this.MaskStartX, w = this.MaskEndY - this.MaskStartY;

                this.MaskStartX -= (int)(0.2 * h);
                this.MaskStartY -= (int)(0.2 * w);
                this.MaskEndX += (int)(0.2 * h);
                this.MaskEndY += (int)(0.2 * w);

                this.MaskStartX = this.MaskStartX > 0 ? this.MaskStartX : 0;
                this.MaskStartY = this.MaskStartY > 0 ? this.MaskStartY : 0;

                this.MaskEndX = this.MaskEndX < matrix.GetLength(0) ? this.MaskEndX : matrix.GetLength(0) - 1;
                this.MaskEndY = this.MaskEndY < matrix.GetLength(1) ? this.MaskEndY : matrix.GetLength(1) - 1;

                this.DecimationForGauss = this.GetOptimalDecimation();
            }
            else
            {
                // Otherwise the window is three sigmas around the previous fit's centre, with the
                // row range taken from MeanY.
                initPrm = new BeamParameters(lastGaussFitParameters);

                this.MaskStartY = (int)(initPrm.MeanX - initPrm.SigmaX * 3);
                this.MaskStartX = (int)(initPrm.MeanY - initPrm.SigmaY * 3);
                this.MaskEndY = (int)(initPrm.MeanX + initPrm.SigmaX * 3);
                this.MaskEndX = (int)(initPrm.MeanY + initPrm.SigmaY * 3);

                this.MaskStartX = this.MaskStartX > 0 ? this.MaskStartX : 0;
                this.MaskStartY = this.MaskStartY > 0 ? this.MaskStartY : 0;

                this.MaskEndX = this.MaskEndX < matrix.GetLength(0) ? this.MaskEndX : matrix.GetLength(0) - 1;
                this.MaskEndY = this.MaskEndY < matrix.GetLength(1) ? this.MaskEndY : matrix.GetLength(1) - 1;

                this.DecimationForGauss = this.GetOptimalDecimation();
            }

            initPars[0] = initPrm.MeanX;
            initPars[1] = initPrm.MeanY;

            // Coefficients a, b and c from the comment above, scaled by 1e6 to match the 1e-6
            // factor in GaussFunctionValue.
            initPars[2] = 0.5 * (Math.Pow(Math.Cos(initPrm.Phi) / initPrm.SigmaX, 2) + Math.Pow(Math.Sin(initPrm.Phi) / initPrm.SigmaY, 2)) * 1e6;
            initPars[3] = 0.5 * (Math.Pow(Math.Sin(initPrm.Phi) / initPrm.SigmaX, 2) + Math.Pow(Math.Cos(initPrm.Phi) / initPrm.SigmaY, 2)) * 1e6;

            initPars[4] = 0.5 * (Math.Sin(2 * initPrm.Phi) * (1 / initPrm.SigmaX / initPrm.SigmaX - 1 / initPrm.SigmaY / initPrm.SigmaY)) * 1e6;

            // The peak starts from the last fit or, failing that, the 90% weighted histogram
            // percentile, so histogram must be non-null when no amplitude is stored; the offset is
            // the background just estimated or last fitted.
            initPars[5] = lastAmplitude ?? GetPercentileFromHistogram(histogram, 0.9);
            initPars[6] = this.BackgroundAverageOffset;

            var result = GeneralTwoDimensionalFunctionFit(
                                GaussFunctionValue,
                                x => x,
                                y => y,
                                solver =>
                                {
                                    // Keeps a, b, offset and peak non-negative, with the peak at
                                    // most 255.
                                    solver.LowerBounds[2] = 0;
                                    solver.LowerBounds[3] = 0;
                                    solver.LowerBounds[6] = 0;
                                    solver.LowerBounds[5] = 0;

                                    solver.UpperBounds[5] = 255;

                                    solver.StepSize[0] = 0.5;
                                    solver.StepSize[1] = 0.5;
                                    solver.StepSize[2] = 0.1;
                                    solver.StepSize[3] = 0.1;
                                    solver.StepSize[4] = 0.1;
                                    solver.StepSize[5] = 0.5;
                                    solver.StepSize[6] = 0.1;
                                },
                                this.CalculateBeamParameters,
                                initPars,
                                matrix,
                                histogram,
                                this.DecimationForGauss);

            // A centre outside the window extended by its own size on each side drops the stored
            // fit, so the next call restarts from moments; the result is still returned and
            // lastAmplitude is kept.
            if (!this.ParametersMakeSense(result))
            {
                this.lastGaussFitParameters = null;
            }

            return result;
        }

        /// <summary>
        /// Example: a column window of 50 to 80 accepts MeanX from 20 to 110.
        /// </summary>
        public bool ParametersMakeSense(BeamParameters pars)
        {
            if (pars.MeanX < this.MaskStartY - (this.MaskEndY - this.MaskStartY)) return false;
            if (pars.MeanY < this.MaskStartX - (this.MaskEndX - this.MaskStartX)) return false;
            if (pars.MeanX > this.MaskEndY + (this.MaskEndY - this.MaskStartY)) return false;
            if (pars.MeanY > this.MaskEndX + (this.MaskEndX - this.MaskStartX)) return false;
            return true;
        }
    }
}

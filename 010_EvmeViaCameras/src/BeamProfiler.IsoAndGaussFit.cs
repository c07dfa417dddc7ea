using System;
using System.Linq;
using EvmeVia.Software;

namespace EvmeVia.Cameras
{
    public partial class BeamProfiler
    {
        private BeamProfiling gaussProfiling;

        private double[,] gaussMatrix;

        /// <summary>
        /// Intensity-weighted first and second moments over the mask, X along the second array
        /// dimension and Y along the first; end bounds are exclusive. BeamPower is the pixel sum in
        /// the mask.
        /// </summary>
        public BeamParameters GeneralIso(byte[,] matrix, int maskStartX, int maskEndX, int maskStartY, int maskEndY)
        {
            double meanX = 0;
            double meanY = 0;
            double sumZ = 0;
            double sigmaX = 0;
            double sigmaY = 0;
            double sigmaXY = 0;

            for (int i = maskStartY; i < maskEndY; i++)
            {
                for (int j = maskStartX; j < maskEndX; j++)
                {
                    meanX += matrix[i, j] * j;
                    meanY += matrix[i, j] * i;
                    sumZ += matrix[i, j];
                }
            }

            var beamPower = sumZ;
            if (sumZ == 0) sumZ = 1;
            meanX /= sumZ;
            meanY /= sumZ;

            for (int i = maskStartY; i < maskEndY; i++)
            {
                for (int j = maskStartX; j < maskEndX; j++)
                {
                    sigmaX += matrix[i, j] * (j - meanX) * (j - meanX);
                    sigmaY += matrix[i, j] * (i - meanY) * (i - meanY);
                    sigmaXY += matrix[i, j] * (j - meanX) * (i - meanY);
                }
            }

            sigmaX = Math.Sqrt(sigmaX / sumZ);
            sigmaY = Math.Sqrt(sigmaY / sumZ);
            sigmaXY /= sumZ;

            // Eigenvalues of the covariance matrix; the primary width follows the axis with the
            // larger variance, and CalculateBeamParameters swaps them when Y is the wider one.
            double sign = Math.Sign(sigmaX * sigmaX - sigmaY * sigmaY);
            double root = Math.Sqrt(Math.Pow(sigmaX * sigmaX - sigmaY * sigmaY, 2) + 4 * sigmaXY * sigmaXY);

            return new BeamParameters()
            {
                MeanX = meanX,
                MeanY = meanY,
                SigmaX = sigmaX,
                SigmaY = sigmaY,
                SigmaXY = sigmaXY,
                Phi = 0.5 * Math.Atan(2 * sigmaXY / (sigmaX * sigmaX - sigmaY * sigmaY)),
                SigmaPrimary = Math.Sqrt((sigmaX * sigmaX + sigmaY * sigmaY + sign * root) / 2),
                SigmaSecondary = Math.Sqrt((sigmaX * sigmaX + sigmaY * sigmaY - sign * root) / 2),
                BeamPower = beamPower
            };
        }

        /// <summary>
        /// Fits the ROI with the two-dimensional Gauss of BeamProfiling, which starts from its last
        /// fit while the ROI size stays the same.
        /// </summary>
        private BeamParameters GaussFit(byte[,] matrix, int[] histogram)
        {
            int width = RoiEndX - RoiStartX;
            int height = RoiEndY - RoiStartY;
            if (gaussProfiling == null || gaussMatrix.GetLength(0) != height || gaussMatrix.GetLength(1) != width)
                Initialize(width, height);

            for (int i = 0; i < height; i++)
                for (int j = 0; j < width; j++)
                    gaussMatrix[i, j] = matrix[RoiStartY + i, RoiStartX + j];

            var result = gaussProfiling.GaussFit(gaussMatrix, histogram);
            result.IsFitReliable = gaussProfiling.ParametersMakeSense(result);
            result.MeanX += RoiStartX;
            result.MeanY += RoiStartY;
            result.BeamPower = gaussMatrix.Cast<double>().Sum() - gaussProfiling.BackgroundAverageOffset * width * height;
            BackgroundAverageOffset = gaussProfiling.BackgroundAverageOffset;
            return result;
        }
    }
}

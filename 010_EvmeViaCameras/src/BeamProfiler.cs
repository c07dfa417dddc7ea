/*
 * Computes beam-profile figures from an 8-bit camera frame and its intensity histogram, and
 * publishes them as change-notifying properties. CalculateBeamParameters sets the region of
 * interest and sums power from the histogram. It then runs GaussFit or IterativeIso according to
 * CurrentBeamProfilingMode, orders the two principal widths and stores the results; for a reliable
 * fit it also rebuilds the cut lists and the Strehl ratio. IterativeIso picks a decimation step,
 * builds a background-subtracted decimatedMatrix, then reruns GeneralIso on a window around the
 * beam until its result repeats. These steps share state through fields, so the ROI bounds,
 * MatrixWidth, MatrixHeight and DecimationCoeff must be set before decimation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EvmeVia.Software;


namespace EvmeVia.Cameras
{
    public partial class BeamProfiler : INotifyPropertyChanged
    {

        #region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName makes the compiler pass the calling property's name, so setters can
        /// call this with no argument; the Sigma setters pass explicit names to also refresh the
        /// computed properties that have no setter.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers the null-conditional call does nothing. Every setter below
            // returns early when the value is unchanged, so repeating an identical result raises
            // no event; a double set to NaN always notifies again, because NaN never equals
            // itself.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Public properties

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isEnabled;
        public bool IsEnabled
        {
            get => isEnabled; set
            {
                if (isEnabled == value) return; isEnabled = value; this.OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ObservableCollection<BeamProfilerMode> beamProfilerModes =
            new ObservableCollection<BeamProfilerMode>();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private BeamProfilerMode currentBeamProfilingMode;
        /// <summary>
        /// The constructor sets this to the ISO entry. CalculateBeamParameters reads its Mode
        /// without a null check, so assigning null makes the next calculation throw
        /// NullReferenceException.
        /// </summary>
        public BeamProfilerMode CurrentBeamProfilingMode
        {
            get => currentBeamProfilingMode;
            set
            {
                if (Equals(currentBeamProfilingMode, value)) return;
                currentBeamProfilingMode = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// ObservableCollection does not override Equals, so the setter only skips the event when
        /// the very same collection instance is assigned again.
        /// </summary>
        public ObservableCollection<BeamProfilerMode> BeamProfilerModes
        {
            get => beamProfilerModes;
            set
            {
                if (Equals(beamProfilerModes, value)) return;
                beamProfilerModes = value;
                this.OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double meanX;
        public double MeanX
        {
            get => meanX; set
            {
                if (meanX == value) return; meanX = value; this.OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double meanY;
        public double MeanY
        {
            get => meanY; set
            {
                if (meanY == value) return; meanY = value; this.OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double sigmaX;
        public double SigmaX
        {
            get => sigmaX; set
            {
                if (sigmaX == value) return; sigmaX = value; this.OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double sigmaY;
        public double SigmaY
        {
            get => sigmaY; set
            {
                if (sigmaY == value) return; sigmaY = value; this.OnPropertyChanged();
            }
        }
        /// <summary>
        /// Ratio of the smaller principal sigma to the larger one, so it lies in (0, 1] for
        /// positive widths: sigmas 4 and 2 give 0.5. With both sigmas zero the division is 0/0 and
        /// yields NaN.
        /// </summary>
        public double Ellipticity
        {
            get => SigmaPrimary > SigmaSecondary ? SigmaSecondary / SigmaPrimary : SigmaPrimary / SigmaSecondary;
        }


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double sigmaXY;
        public double SigmaXY
        {
            get => sigmaXY; set
            {
                if (sigmaXY == value) return; sigmaXY = value; this.OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double phi;
        public double Phi
        {
            get => phi; set
            {
                if (phi == value) return; phi = value; this.OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double sigmaPrimary;
        /// <summary>
        /// Besides its own change, the setter raises changes for Ellipticity, FwhmPrimary and
        /// WidthAt1OverE2Primary, because those getters derive from this value and have no setter
        /// of their own to notify.
        /// </summary>
        public double SigmaPrimary
        {
            get => sigmaPrimary; set
            {
                if (sigmaPrimary == value) return; sigmaPrimary = value; OnPropertyChanged(nameof(Ellipticity));
                OnPropertyChanged(nameof(FwhmPrimary));
                OnPropertyChanged(nameof(WidthAt1OverE2Primary));
                OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double sigmaSecondary;
        public double SigmaSecondary
        {
            get => sigmaSecondary; set
            {
                if (sigmaSecondary == value) return; sigmaSecondary = value; OnPropertyChanged(nameof(Ellipticity));
                OnPropertyChanged(nameof(FwhmSecondary));
                OnPropertyChanged(nameof(WidthAt1OverE2Secondary));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Full width at half maximum of a Gaussian is 2·sqrt(2·ln 2) ≈ 2.3548 times sigma, so a
        /// primary sigma of 10 pixels gives about 23.55 pixels.
        /// </summary>
        public double FwhmPrimary
        {
            get => SigmaPrimary * (Math.Sqrt(2 * Math.Log(2)) * 2);
        }

        public double FwhmSecondary
        {
            get => SigmaSecondary * (Math.Sqrt(2 * Math.Log(2)) * 2);
        }

        /// <summary>
        /// For an intensity profile exp(-x²/2σ²) the value falls to 1/e² at x = 2σ, so the full
        /// width between those points is 4σ; sigma 10 gives 40.
        /// </summary>
        public double WidthAt1OverE2Primary
        {
            get => SigmaPrimary * 4;
        }

        public double WidthAt1OverE2Secondary
        {
            get => SigmaSecondary * 4;
        }


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double strehlRatio;
        public double StrehlRatio { get => strehlRatio; set { if (strehlRatio == value) return; strehlRatio = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double totalPower;
        public double TotalPower { get => totalPower; set { if (totalPower == value) return; totalPower = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double beamPower;
        public double BeamPower { get => beamPower; set { if (beamPower == value) return; beamPower = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isFitReliable;
        public bool IsFitReliable
        {
            get => isFitReliable; set
            {
                if (isFitReliable == value) return; isFitReliable = value; this.OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double backgroundOffset;
        public double BackgroundOffset
        {
            get => backgroundOffset; set
            {
                if (backgroundOffset == value) return; backgroundOffset = value; this.OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool cutAlongBeamAxes = false;
        public bool CutAlongBeamAxes { get => cutAlongBeamAxes; set { if (cutAlongBeamAxes == value) return; cutAlongBeamAxes = value; this.OnPropertyChanged(); } }

        /// <summary>
        /// Cut lists for plotting: the X lists hold column or row indices, the Y lists hold
        /// background-subtracted pixel values, and the YFit lists hold the fitted Gaussian. They
        /// are cleared and refilled only when the fit is reliable, so an unreliable frame leaves
        /// the previous frame's cuts in place. Off-image points are NaN so the lists stay
        /// index-aligned.
        /// </summary>
        public List<int> HorizontalCutX = new List<int>();
        public List<double> HorizontalCutY = new List<double>();
        public List<double> HorizontalCutYFit = new List<double>();
        public List<int> VerticalCutX = new List<int>();
        public List<double> VerticalCutY = new List<double>();
        public List<double> VerticalCutYFit = new List<double>();
        #endregion

        #region Private properties for iterative fit

        /// <summary>
        /// Fraction of the decimated width and height sampled at each corner to estimate the
        /// background; see SelectIlluminatedPixelsAndCreateDecimatedMatrix.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double BackgroundSampleSampleRatio
        {
            get => backgroundSampleSampleRatio;
            set
            {
                if (backgroundSampleSampleRatio == value) return;
                backgroundSampleSampleRatio = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// The pixel threshold is the corner background times this factor plus BackgroundOffset.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double BackgroundMultiplierForThreshold
        {
            get => backgroundMultiplierForThreshold;
            set
            {
                if (backgroundMultiplierForThreshold == value) return;
                backgroundMultiplierForThreshold = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Half-width of the IterativeIso window, in sigmas, on each side of the mean.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double DistanceCoefficient
        {
            get => distanceCoefficient;
            set
            {
                if (distanceCoefficient == value) return;
                distanceCoefficient = value;
                this.OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double backgroundSampleSampleRatio = 0.05;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double backgroundMultiplierForThreshold = 2;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double distanceCoefficient = 3;

        /// <summary>
        /// Holds raw sums from the four corner blocks (top-left, top-right, bottom-right,
        /// bottom-left); they only become an average after the smallest is divided by the sample
        /// count.
        /// </summary>
        private double[] cornerAverages = new double[4] { 0, 0, 0, 0 };

        /// <summary>
        /// Background-subtracted, thresholded copy of the ROI, taking every DecimationCoeff-th
        /// pixel, sized MatrixHeight by MatrixWidth; GeneralIso runs on this, not on the original
        /// frame.
        /// </summary>
        private byte[,] decimatedMatrix;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double backgroundAverageOffset;
        public double BackgroundAverageOffset { get => backgroundAverageOffset; set { if (backgroundAverageOffset == value) return; backgroundAverageOffset = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int maskStartX;
        /// <summary>
        /// The Mask bounds are in decimated-matrix coordinates and keep the last IterativeIso
        /// window after it returns; they are not converted back to frame pixels.
        /// </summary>
        public int MaskStartX { get => maskStartX; private set { if (maskStartX == value) return; maskStartX = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int maskEndX;
        public int MaskEndX { get => maskEndX; private set { if (maskEndX == value) return; maskEndX = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int maskStartY;
        public int MaskStartY { get => maskStartY; private set { if (maskStartY == value) return; maskStartY = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int maskEndY;
        public int MaskEndY { get => maskEndY; private set { if (maskEndY == value) return; maskEndY = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int roiStartX;
        public int RoiStartX { get => roiStartX; private set { if (roiStartX == value) return; roiStartX = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int roiEndX;
        public int RoiEndX { get => roiEndX; private set { if (roiEndX == value) return; roiEndX = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int roiStartY;
        public int RoiStartY { get => roiStartY; private set { if (roiStartY == value) return; roiStartY = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int roiEndY;
        public int RoiEndY { get => roiEndY; private set { if (roiEndY == value) return; roiEndY = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int fullMatrixWidth;
        /// <summary>
        /// FullMatrixWidth and FullMatrixHeight are not set anywhere in this class.
        /// </summary>
        private int FullMatrixWidth { get => fullMatrixWidth; set { if (fullMatrixWidth == value) return; fullMatrixWidth = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int fullMatrixHeight;
        private int FullMatrixHeight { get => fullMatrixHeight; set { if (fullMatrixHeight == value) return; fullMatrixHeight = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int matrixWidth;
        /// <summary>
        /// MatrixWidth and MatrixHeight are the decimated ROI size, set by IterativeIso before the
        /// decimated matrix is built.
        /// </summary>
        private int MatrixWidth { get => matrixWidth; set { if (matrixWidth == value) return; matrixWidth = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int matrixHeight;
        private int MatrixHeight { get => matrixHeight; set { if (matrixHeight == value) return; matrixHeight = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int maxPointsPerFitDimensionIso = 400;
        private int MaxPointsPerFitDimensionIso { get => maxPointsPerFitDimensionIso; set { if (maxPointsPerFitDimensionIso == value) return; maxPointsPerFitDimensionIso = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int decimationCoeff = 1;
        public int DecimationCoeff { get => decimationCoeff; set { if (decimationCoeff == value) return; decimationCoeff = value; this.OnPropertyChanged(); } }
        /// <summary>
        /// Returns 1 (every pixel used) unless performance mode is on, in which case it returns
        /// PerformanceModeDecimationCoeff, 10 by default, so only every tenth row and column is
        /// kept.
        /// </summary>
        private int GetOptimalDecimation(bool isInPerformanceMode)
        {
            var result = 1;
            if (isInPerformanceMode)
                result = PerformanceModeDecimationCoeff;

            return result;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isInPerformanceMode = false;
        public bool IsInPerformanceMode { get => isInPerformanceMode; set { if (isInPerformanceMode == value) return; isInPerformanceMode = value; this.OnPropertyChanged(); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int performanceModeDecimationCoeff = 10;
        public int PerformanceModeDecimationCoeff { get => performanceModeDecimationCoeff; set { if (performanceModeDecimationCoeff == value) return; performanceModeDecimationCoeff = value; this.OnPropertyChanged(); } }
        #endregion

        #region public methods
        /// <summary>
        /// Registers the two selectable modes and starts in ISO, the first entry.
        /// </summary>
        public BeamProfiler()
        {
            BeamProfilerModes.Add(new BeamProfilerMode() { Name = "ISO", Mode = BeamProfilerModeEnum.Iso, IsSelected = true });
            BeamProfilerModes.Add(new BeamProfilerMode() { Name = "Gauss", Mode = BeamProfilerModeEnum.Gauss, IsSelected = false });
            CurrentBeamProfilingMode = BeamProfilerModes[0];
        }
        /// <summary>
        /// Allocates gaussProfiling and gaussMatrix for the given frame size; the matrix is indexed
        /// [row, column], so height comes first.
        /// </summary>
        public void Initialize(int width, int height)
        {
            gaussProfiling = new BeamProfiling(width, height);
            gaussMatrix = new double[height, width];
        }
        public void CalculateBeamParameters(byte[,] Matrix, int[] Histogram, int? roiStartX = null, int? roiEndX = null, int? roiStartY = null, int? roiEndY = null, double powerScalingCoeff = 1)
        {
            // rescalling factor between profiler which was used for developing this method and DirectPropagation
            var factor = 1;
            // Missing ROI bounds default to the whole frame: GetLength(1) is the column count
            // (width) and GetLength(0) the row count (height). End bounds are exclusive.
            RoiStartX = roiStartX ?? 0;
            RoiEndX = roiEndX ?? Matrix.GetLength(1);
            RoiStartY = roiStartY ?? 0;
            RoiEndY = roiEndY ?? Matrix.GetLength(0);
            var power = GetPower(Histogram);

            BeamParameters beamParameters = new BeamParameters();
            // Any mode other than Gauss, including an unknown enum value, falls through to the ISO
            // method.
            switch (CurrentBeamProfilingMode.Mode)
            {
                case BeamProfilerModeEnum.Gauss:
                    beamParameters = GaussFit(Matrix, Histogram);
                    break;
                case BeamProfilerModeEnum.Iso:
                default:
                    beamParameters = IterativeIso(Matrix, Histogram);
                    break;
            }
            // Keeps SigmaPrimary the larger width. Swapping the axes turns the ellipse by a
            // quarter turn, so π/2 is added to Phi: primary 3, secondary 5, Phi 0.1 becomes
            // primary 5, secondary 3, Phi ≈ 1.671.
            if (beamParameters.SigmaSecondary > beamParameters.SigmaPrimary)
            {
                var temp = beamParameters.SigmaSecondary;
                beamParameters.SigmaSecondary = beamParameters.SigmaPrimary;
                beamParameters.SigmaPrimary = temp;
                beamParameters.Phi += Math.PI / 2;
            }
            MeanX = beamParameters.MeanX * factor;
            MeanY = beamParameters.MeanY * factor;
            SigmaX = beamParameters.SigmaX * factor;
            SigmaY = beamParameters.SigmaY * factor;
            SigmaXY = beamParameters.SigmaXY * factor;
            // The published Phi is forced to 0 unless cuts follow the beam axes, but the angle
            // fitted in beamParameters is still used below for those rotated cuts.
            if (CutAlongBeamAxes)
            {
                Phi = beamParameters.Phi;
            }
            else
            {
                Phi = 0;
            }
            // SigmaPrimary is set before SigmaSecondary, so listeners may briefly see an
            // Ellipticity that mixes the new primary with the old secondary before the second
            // setter raises it again.
            SigmaPrimary = beamParameters.SigmaPrimary * factor;
            SigmaSecondary = beamParameters.SigmaSecondary * factor;
            // Histogram power averaged over the ROI area and divided by the caller's scaling
            // coefficient. A histogram sum of 1,000,000 over a 100×100 ROI with coefficient 1
            // gives 100. A zero-width ROI makes this double division return infinity or NaN rather
            // than throw.
            TotalPower = power / (RoiEndX - RoiStartX) / (RoiEndY - RoiStartY) / powerScalingCoeff;
            BeamPower = beamParameters.BeamPower;
            IsFitReliable = beamParameters.IsFitReliable;
            // taking highest point for Strehl ratio calculations
            double maxIntensityPointValue = 0;
            // The peak is searched over the whole frame, not just the ROI.
            for (int i = 0; i < Matrix.GetLength(0); i++)
            {
                for (int j = 0; j < Matrix.GetLength(1); j++)
                {
                    if (maxIntensityPointValue < Matrix[i, j])
                        maxIntensityPointValue = Matrix[i, j];
                }
            }
            if (IsFitReliable)
            {
                HorizontalCutX.Clear();
                HorizontalCutY.Clear();
                HorizontalCutYFit.Clear();
                VerticalCutX.Clear();
                VerticalCutY.Clear();
                VerticalCutYFit.Clear();
                // exporting horizontal and vertical cuts through the image:
                double amplitudeX = 0;
                double amplitudeY = 0;
                double expCoefficientSum = 0;
                if (!CutAlongBeamAxes)
                {
                    // here we are building profile against axes of the matrix, this can only be done for
                    // fully-round beam with axes along through centers of principal axes of the 
                    // elliptic gaussian funciton
                    for (int j = 0; j < Matrix.GetLength(1); j++)
                    {
                        HorizontalCutX.Add(j);
                        // The horizontal cut is the image row at the truncated MeanY, taken across
                        // the full width; a mean outside the frame makes this index throw.
                        HorizontalCutY.Add(Matrix[(int)MeanY, j] - BackgroundAverageOffset);
                    }

                    amplitudeX = 0;
                    expCoefficientSum = 0;
                    expCoefficientSum = 0;
                    // Least-squares amplitude of a Gaussian whose centre and width are already
                    // fixed: A = Σ y·g / Σ g² over the ROI columns. If the row matched g exactly
                    // with height 50, both sums differ only by that factor and A = 50.
                    for (int j = RoiStartX; j < RoiEndX; j++)
                    {
                        amplitudeX += (Matrix[(int)MeanY, j] - BackgroundAverageOffset) * Math.Exp(-((j - MeanX) * (j - MeanX) / 2 / SigmaPrimary / SigmaPrimary));
                        expCoefficientSum += Math.Pow(Math.Exp(-((j - MeanX) * (j - MeanX) / 2 / SigmaPrimary / SigmaPrimary)), 2);
                    }
                    amplitudeX /= expCoefficientSum;
                    for (int j = 0; j < Matrix.GetLength(1); j++)
                    {
                        HorizontalCutYFit.Add(amplitudeX * Math.Exp(-((j - MeanX) * (j - MeanX) / 2 / SigmaPrimary / SigmaPrimary)));
                    }


                    // The vertical cut is the image column at the truncated MeanX, fitted with
                    // SigmaSecondary over the ROI rows.
                    for (int i = 0; i < Matrix.GetLength(0); i++)
                    {
                        VerticalCutX.Add(i);
                        VerticalCutY.Add(Matrix[i, (int)MeanX] - BackgroundAverageOffset);
                    }
                    amplitudeY = 0;
                    expCoefficientSum = 0;
                    for (int i = RoiStartY; i < RoiEndY; i++)
                    {
                        amplitudeY += (Matrix[i, (int)MeanX] - BackgroundAverageOffset) * Math.Exp(-((i - MeanY) * (i - MeanY) / 2 / SigmaSecondary / SigmaSecondary));
                        expCoefficientSum += Math.Pow(Math.Exp(-((i - MeanY) * (i - MeanY) / 2 / SigmaSecondary / SigmaSecondary)), 2);
                    }
                    amplitudeY /= expCoefficientSum;

                    for (int i = 0; i < Matrix.GetLength(0); i++)
                    {
                        VerticalCutYFit.Add(amplitudeY * Math.Exp(-((i - MeanY) * (i - MeanY) / 2 / SigmaSecondary / SigmaSecondary)));
                    }
                    // Strehl ratio is the background-subtracted frame peak divided by the smaller
                    // of the two fitted amplitudes. For example, peak 200, background 10 and
                    // amplitudes 190 and 180 give 190/180 ≈ 1.056.
                    StrehlRatio = (maxIntensityPointValue - BackgroundAverageOffset) / (amplitudeX < amplitudeY ? amplitudeX : amplitudeY);
                }
                else
                {
                    // building profile across beam axes
                    var tempPhi = beamParameters.Phi > (Math.PI / 2) ? beamParameters.Phi - Math.PI : beamParameters.Phi;
                    // tan has period π, so moving Phi by −π leaves the slope unchanged. The
                    // horizontal cut follows the line through the centre at that slope; each
                    // column j maps to a truncated row i, and points off the image are NaN.
                    for (int j = 0; j < Matrix.GetLength(1); j++)
                    {
                        var i = (int)((j - MeanX) * Math.Tan(tempPhi) + MeanY);
                        HorizontalCutX.Add(j);
                        if (i >= 0 && i < Matrix.GetLength(0))
                        {
                            HorizontalCutY.Add(Matrix[i, j] - BackgroundAverageOffset);
                        }
                        else
                        {
                            HorizontalCutY.Add(Double.NaN);
                        }
                    }
                    amplitudeX = 0;
                    expCoefficientSum = 0;
                    // Along a line of slope tan φ, the distance from the centre is |j − MeanX|/cos
                    // φ. Squaring it gives (j − MeanX)²·(1 + tan²φ), so this factor scales the
                    // exponent from a column offset to a distance along the cut.
                    var exponentCoefficient = 1 + Math.Pow(Math.Tan(Phi), 2);
                    // Same least-squares amplitude as in the axis-aligned case, summed only over
                    // ROI columns whose rotated row falls inside the image.
                    for (int j = RoiStartX; j < RoiEndX; j++)
                    {
                        var i = (int)((j - MeanX) * Math.Tan(tempPhi) + MeanY);
                        if (i >= 0 && i < Matrix.GetLength(0))
                        {
                            amplitudeX += (Matrix[i, j] - BackgroundAverageOffset) * Math.Exp(-((j - MeanX) * (j - MeanX) / 2 / SigmaPrimary / SigmaPrimary) * exponentCoefficient);
                            expCoefficientSum += Math.Pow(Math.Exp(-((j - MeanX) * (j - MeanX) / 2 / SigmaPrimary / SigmaPrimary) * exponentCoefficient), 2);
                        }
                    }
                    amplitudeX /= expCoefficientSum;

                    for (int j = 0; j < Matrix.GetLength(1); j++)
                    {
                        var i = (int)((j - MeanX) * Math.Tan(tempPhi) + MeanY);
                        if (i >= 0 && i < Matrix.GetLength(0))
                        {
                            HorizontalCutYFit.Add(amplitudeX * Math.Exp(-((j - MeanX) * (j - MeanX) / 2 / SigmaPrimary / SigmaPrimary) * exponentCoefficient));
                        }
                        else
                        {
                            HorizontalCutYFit.Add(Double.NaN);
                        }
                    }


                    // The vertical cut follows the perpendicular line through the centre: each row
                    // i maps to the column offset by −(i − MeanY)·tan φ. The same 1 + tan²φ factor
                    // turns the row offset into a distance along that line.
                    for (int i = 0; i < Matrix.GetLength(0); i++)
                    {
                        var j = (int)(-(i - MeanY) * Math.Tan(tempPhi) + MeanX);
                        VerticalCutX.Add(i);
                        if (j >= 0 && j < Matrix.GetLength(1))
                        {
                            VerticalCutY.Add(Matrix[i, j] - BackgroundAverageOffset);
                        }
                        else
                        {
                            VerticalCutY.Add(Double.NaN);
                        }
                    }
                    amplitudeY = 0;
                    expCoefficientSum = 0;
                    exponentCoefficient = 1 + Math.Pow(Math.Tan(Phi), 2);
                    for (int i = RoiStartY; i < RoiEndY; i++)
                    {
                        var j = (int)(-(i - MeanY) * Math.Tan(tempPhi) + MeanX);
                        if (j >= 0 && j < Matrix.GetLength(1))
                        {
                            amplitudeY += (Matrix[i, j] - BackgroundAverageOffset) * Math.Exp(-((i - MeanY) * (i - MeanY) / 2 / SigmaSecondary / SigmaSecondary) * exponentCoefficient);
                            expCoefficientSum += Math.Pow(Math.Exp(-((i - MeanY) * (i - MeanY) / 2 / SigmaSecondary / SigmaSecondary) * exponentCoefficient), 2);
                        }
                    }
                    amplitudeY /= expCoefficientSum;
                    for (int i = 0; i < Matrix.GetLength(0); i++)
                    {
                        // Phi equals beamParameters.Phi here, because CutAlongBeamAxes is set, and
                        // its tangent equals that of tempPhi, so the same columns are used as
                        // above.
                        var j = (int)(-(i - MeanY) * Math.Tan(Phi) + MeanX);
                        if (j >= 0 && j < Matrix.GetLength(1))
                        {
                            VerticalCutYFit.Add(amplitudeY * Math.Exp(-((i - MeanY) * (i - MeanY) / 2 / SigmaSecondary / SigmaSecondary) * exponentCoefficient));
                        }
                        else
                        {
                            VerticalCutYFit.Add(Double.NaN);
                        }
                    }
                    StrehlRatio = (maxIntensityPointValue - BackgroundAverageOffset) / (amplitudeX < amplitudeY ? amplitudeX : amplitudeY);
                }
            }
        }
        /// <summary>
        /// Sums bin index times count, which is the total intensity of the pixels the histogram
        /// counted: counts [5, 3, 2] give 0·5 + 1·3 + 2·2 = 7.
        /// </summary>
        private double GetPower(int[] Histogram)
        {
            double result = 0;
            for (int i = 0; i < Histogram.Length; i++)
            {
                result += i * Histogram[i];
            }
            return result;
        }
        /// <summary>
        /// Sums every pixel of the frame in parallel over columns and rows; each addition to the
        /// shared double is taken under the lock, because concurrent += on one variable would lose
        /// updates.
        /// </summary>
        private double GetPower(byte[,] Matrix)
        {
            var height = Matrix.GetLength(0);
            var width = Matrix.GetLength(1);
            double sum = 0;
            var sumLock = new object();
            Parallel.For(0, width,
             (j) =>
             {
                 Parallel.For(0, height,
                (i) =>
                {
                    lock (sumLock)
                    {
                        sum += Matrix[i, j];
                    }
                });
             });

            return sum;
        }

        /// <summary>
        /// The percentile is clamped to [0, 1] and measured by intensity (index × count), not by
        /// pixel count. The walk adds bins until the running sum reaches the target and returns the
        /// index just past the last bin added. Counts [0, 2, 1] give a total of 4; for 0.5 the sum
        /// reaches 2 at bin 1, and 2 is returned. A percentile of 0, or an all-zero histogram,
        /// returns 0.
        /// </summary>
        private int GetPercentileFromHistogram(int[] histogram, double percentile)
        {
            if (percentile > 1)
                percentile = 1;

            if (percentile < 0)
                percentile = 0;

            // In this Select overload ix is the bin count and iy its index.
            int totalPixelSum = histogram.Select((ix, iy) => ix * iy).Sum();
            int currentSum = 0;
            int histogramPoint = 0;

            while (currentSum < totalPixelSum * percentile)
            {
                currentSum += histogramPoint * histogram[histogramPoint++];
            }
            return histogramPoint;
        }


        /// <summary>
        /// Corner block sizes are computed from the decimated size but used as row and column
        /// extents in the full frame, stepped by DecimationCoeff.
        /// </summary>
        int PointsCountAtCornerX;
        int PointsCountAtCornerY;
        /// <summary>
        /// This method creates decimatedMatrix and works on it as well as on full matrix to exclude background from the image
        /// </summary>
        public void SelectIlluminatedPixelsAndCreateDecimatedMatrix(byte[,] matrix, int[] histogram)
        {

            double currentMatrix;
            // With MatrixWidth 128 and ratio 0.05, the size is (int)6.4 + 1 = 7. With
            // DecimationCoeff 10 only index 0 is visited, so each corner contributes one pixel.
            // The + 1 keeps at least one sample when the product rounds down to 0.
            PointsCountAtCornerX = (int)(MatrixWidth * BackgroundSampleSampleRatio) + 1;
            PointsCountAtCornerY = (int)(MatrixHeight * BackgroundSampleSampleRatio) + 1;
            decimatedMatrix = new byte[MatrixHeight, MatrixWidth];

            // The sums accumulate across calls, so they are reset first.
            for (int i = 0; i < 4; i++) cornerAverages[i] = 0;
            // The loops take PointsCountAtCornerX as the row count and PointsCountAtCornerY as the
            // column count, mirroring the same offsets into all four corners of the full frame.
            for (int i = 0; i < PointsCountAtCornerX; i += DecimationCoeff)
            {
                for (int j = 0; j < PointsCountAtCornerY; j += DecimationCoeff)
                {
                    cornerAverages[0] += matrix[i, j];
                    cornerAverages[1] += matrix[i, matrix.GetLength(1) - j - 1];
                    cornerAverages[2] += matrix[matrix.GetLength(0) - i - 1, matrix.GetLength(1) - j - 1];
                    cornerAverages[3] += matrix[matrix.GetLength(0) - i - 1, j];
                }
            }
            double maxValue = 0;
            // maxValue is the highest intensity with a non-empty bin, or 0 when the histogram is
            // empty.
            for (int i = histogram.Length - 1; i >= 0; i--)
            {
                if (histogram[i] != 0)
                {
                    maxValue = i;
                    break;
                }
            }

            // The darkest of the four corner sums is taken as the background, so a beam tail
            // reaching one corner does not raise it. The sum is divided by the number of sampled points.
            BackgroundAverageOffset = cornerAverages.OrderBy((ix) => ix).ToArray()[0] / (((PointsCountAtCornerX + DecimationCoeff - 1) / DecimationCoeff) * ((PointsCountAtCornerY + DecimationCoeff - 1) / DecimationCoeff));

            // threshold is determined based on background which is calculated from the edges of the image

            double threshold = BackgroundAverageOffset * BackgroundMultiplierForThreshold + BackgroundOffset;
            // If the background-based threshold is above the brightest pixel, no pixel would pass,
            // so half the peak is used instead. With background 12, multiplier 2 and
            // BackgroundOffset 0 the threshold is 24; a peak of 20 lowers it to 10.
            if (threshold > maxValue)
            {
                threshold = maxValue / 2;
            }

            for (int i = 0; i < MatrixHeight; i++) // two cycles for each pixel in ROI
            {
                for (int j = 0; j < MatrixWidth; j++)
                {
                    // Decimated cell (i, j) reads frame pixel (RoiStartY + i·D, RoiStartX + j·D).
                    // A pixel above the threshold keeps its value minus the background, clamped at
                    // 0: 30 with background 12 stores 18. Pixels at or below the threshold become
                    // 0.
                    if (matrix[RoiStartY + i * DecimationCoeff, RoiStartX + j * DecimationCoeff] > threshold)
                    {
                        currentMatrix = matrix[RoiStartY + i * DecimationCoeff, RoiStartX + j * DecimationCoeff] - backgroundAverageOffset; // converting to double to avoid overfloating the byte range                        
                        decimatedMatrix[i, j] = (currentMatrix > 0) ? (byte)currentMatrix : (byte)0;
                    }
                    else
                    {
                        decimatedMatrix[i, j] = 0;
                    }
                }
            }
        }
        /// <summary>
        /// Callers must set the ROI bounds first; CalculateBeamParameters does this. With
        /// decimation D, the decimated size is the ROI size divided by D and truncated, so a
        /// 1285-column ROI with D = 10 keeps 128 columns.
        /// </summary>
        public BeamParameters IterativeIso(byte[,] matrix, int[] histogram)
        {
            int iterationsCount = 0;
            DecimationCoeff = GetOptimalDecimation(IsInPerformanceMode);
            MaskStartX = 0;
            MaskEndX = (RoiEndX - RoiStartX) / DecimationCoeff;
            MaskStartY = 0;
            MaskEndY = (RoiEndY - RoiStartY) / DecimationCoeff;

            MatrixWidth = MaskEndX;
            MatrixHeight = MaskEndY;

            SelectIlluminatedPixelsAndCreateDecimatedMatrix(matrix, histogram);

            BeamParameters trialBeamParameters;
            // The first estimate uses the whole decimated matrix; each later pass narrows it to
            // mean ± DistanceCoefficient·sigma per axis, clamped to the matrix.
            BeamParameters beamParameters = GeneralIso(decimatedMatrix, 0, MatrixWidth, 0, MatrixHeight);
            do
            {
                iterationsCount++;
                MaskStartY = (int)(beamParameters.MeanY - DistanceCoefficient * beamParameters.SigmaY);
                MaskEndY = (int)(beamParameters.MeanY + DistanceCoefficient * beamParameters.SigmaY);
                MaskStartX = (int)(beamParameters.MeanX - DistanceCoefficient * beamParameters.SigmaX);
                MaskEndX = (int)(beamParameters.MeanX + DistanceCoefficient * beamParameters.SigmaX);

                MaskStartX = MaskStartX >= 0 ? MaskStartX : 0;
                MaskEndX = MaskEndX < MatrixWidth ? MaskEndX : MatrixWidth;
                MaskStartY = MaskStartY >= 0 ? MaskStartY : 0;
                MaskEndY = MaskEndY < MatrixHeight ? MaskEndY : MatrixHeight;

                trialBeamParameters = new BeamParameters(beamParameters);
                beamParameters = GeneralIso(decimatedMatrix, MaskStartX, MaskEndX, MaskStartY, MaskEndY);
            } while (!beamParameters.Equals(trialBeamParameters) && iterationsCount < 50);
            // Only a result that repeated before the 50th pass counts as reliable; one that first
            // matches on pass 50 is still marked unreliable.
            beamParameters.IsFitReliable = iterationsCount < 50;
            // Results are converted from decimated cells back to frame pixels. With D = 10 and
            // RoiStartX 100, a decimated MeanX of 50 becomes 600. Sigmas scale by D, SigmaXY by D²
            // because it is a product of two lengths, and BeamPower by D.
            beamParameters.MeanX = beamParameters.MeanX * DecimationCoeff + RoiStartX;
            beamParameters.MeanY = beamParameters.MeanY * DecimationCoeff + RoiStartY;
            beamParameters.SigmaPrimary *= DecimationCoeff;
            beamParameters.SigmaSecondary *= DecimationCoeff;
            beamParameters.SigmaX *= DecimationCoeff;
            beamParameters.SigmaY *= DecimationCoeff;
            beamParameters.SigmaXY *= DecimationCoeff * DecimationCoeff;
            beamParameters.BeamPower *= DecimationCoeff;

            return beamParameters;
        }
        #endregion

        /// <summary>
        /// Holds a frame and its histogram as one argument object; the Iso and Gauss subclasses add
        /// no members of their own.
        /// </summary>
        public class BaseBeamProfilingArguments
        {
            public byte[,] Matrix;
            public int[] Histogram;
        }
        public class IsoBeamProfilingArguments : BaseBeamProfilingArguments
        {
        }

        public class GaussBeamProfilingArguments : BaseBeamProfilingArguments
        {
        }
    }

}

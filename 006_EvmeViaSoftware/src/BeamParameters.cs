/*
 * Holds one set of beam-shape results: centre, axis widths, cross term, orientation and
 * principal-axis widths, which the profiling code produces and copies between calls.
 */
namespace EvmeVia.Software
{
    public class BeamParameters
    {
        public BeamParameters()
        {
        }

        /// <summary>
        /// Copies every stored value; SigmaXY needs no copy of its own because it reads and writes
        /// the same storage as SigmaXYSquared.
        /// </summary>
        public BeamParameters(BeamParameters beamProperties)
        {
            this.MeanX = beamProperties.MeanX;
            this.MeanY = beamProperties.MeanY;
            this.SigmaX = beamProperties.SigmaX;
            this.SigmaY = beamProperties.SigmaY;
            this.SigmaXYSquared = beamProperties.SigmaXYSquared;
            this.Phi = beamProperties.Phi;
            this.SigmaPrimary = beamProperties.SigmaPrimary;
            this.SigmaSecondary = beamProperties.SigmaSecondary;
            this.BeamPower = beamProperties.BeamPower;
            this.IsFitReliable = beamProperties.IsFitReliable;
        }

        public double MeanX { get; set; }
        public double MeanY { get; set; }
        public double SigmaX { get; set; }
        public double SigmaY { get; set; }
        public double SigmaXYSquared { get; set; }
        /// <summary>
        /// Alias of SigmaXYSquared, so setting either one changes both.
        /// </summary>
        public double SigmaXY { get => this.SigmaXYSquared; set => this.SigmaXYSquared = value; }

        public double SigmaPrimary { get; set; }
        public double SigmaSecondary { get; set; }
        public double Phi { get; set; }
        public double BeamPower { get; set; }
        public bool IsFitReliable { get; set; }

        /// <summary>
        /// BeamPower and IsFitReliable are left out of the text.
        /// </summary>
        public override string ToString()
        {
            return $"meanX {this.MeanX}, meanY {this.MeanY}, sigmaX {this.SigmaX}, sigmaY {this.SigmaY}, sigmaXYSquared {this.SigmaXYSquared}, sigmaPrimary {this.SigmaPrimary}, sigmaSecondary {this.SigmaSecondary}, Phi {this.Phi}";
        }

        /// <summary>
        /// Compares only the two means plus SigmaX and SigmaY, by exact equality with no tolerance;
        /// IterativeIso uses it to detect that a pass reproduced the previous result.
        /// </summary>
        public bool Equals(BeamParameters that)
        {
            if (this.MeanX != that.MeanX) return false;
            if (this.MeanY != that.MeanY) return false;
            if (this.SigmaX != that.SigmaX) return false;
            if (this.SigmaY != that.SigmaY) return false;

            return true;
        }
    }
}

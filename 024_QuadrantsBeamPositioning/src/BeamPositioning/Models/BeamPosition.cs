/*
 * Carries one measured beam position with its intensity and frame id; diameters stay NaN until
 * set, and per-axis multipliers default to 1.0.
 */
using System;

namespace BeamPositioning.Models {
	public class BeamPosition {
		public double X { get; set; }
		public double Y { get; set; }

		public double DiameterX { get; set; } = double.NaN;
		public double DiameterY { get; set; } = double.NaN;

		public double Intensity { get; set; }

		public double OffsetX { get; set; }
		public double OffsetY { get; set; }

		public double OffsetedX {
			get { return X + OffsetX; }
		}

		public double OffsetedY {
			get { return Y + OffsetY; }
		}

		public double XPositionToUmMultiplier { get; set; } = 1.0;
		public double YPositionToUmMultiplier { get; set; } = 1.0;

		public bool CanMeasureDiameter { get; set; }

		/// <summary>
		/// Uses the raw X and Y and ignores the offsets: X=3, Y=4 gives 5 whatever OffsetX and
		/// OffsetY are.
		/// </summary>
		public double Distance {
			get {
				return Math.Sqrt(X * X + Y * Y);
			}
		}

		public long FrameId { get; set; }
	}
}

using System;
using System.Linq;
using System.Globalization;
using static System.Linq.Enumerable;

namespace WinTopas3Curves.Converters
{
    /// <summary>
    /// Represents a curve point (for one interaction) which works with TOPAS3.
    /// </summary>
    public class Topas3CurvePoint
    {
        /// <summary>
        /// Input wavelength.
        /// </summary>
        public double InputWavelength { get; private set; }

        /// <summary>
        /// Output wavelength.
        /// </summary>
        public double OutputWavelength { get; internal set; }

        /// <summary>
        /// Number of motor positions defined in this point.
        /// </summary>
        public int MotorCount { get; private set; }

        /// <summary>
        /// Array of motor positions. Note: per motor for poinrt, not point-depending. Converted to point-related array.
        /// </summary>
        public double[] Positions { get; private set; }

        /// <summary>
        /// Parses one tab-separated line: input wavelength, output wavelength, motor count, then
        /// that many positions, all numbers in invariant culture.
        /// </summary>
        public Topas3CurvePoint(string line)
        {
            var items = line.Split('\t').Where(x => !String.IsNullOrWhiteSpace(x)).ToArray();
            InputWavelength = Double.Parse(items[0], System.Globalization.CultureInfo.InvariantCulture);
            OutputWavelength = Double.Parse(items[1], System.Globalization.CultureInfo.InvariantCulture);
            // This per-point count sets how many positions are read, and it can differ from the
            // interaction's motor count.
            MotorCount = Int32.Parse(items[2]);

            Positions = new double[MotorCount];
            for (int i = 0; i < MotorCount; i++)
            {
                Positions[i] = Double.Parse(items[3 + i], System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}

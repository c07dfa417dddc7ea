using System.Collections.Generic;
using BeamPositioning.Models;
using Utils.InterpolationMap;

namespace QuadrantsBeamPositioning.Calibration
{
    public class PrePositionMap : Map<Point>
    {
        private const string HasSecondMirrorKey = "HasSecondMirror";

        public DoubleXYPositions TryGetBestMatch(double wavelength, string key)
        {
            // Returns null when no match is found, since MapToT passes a null dictionary through
            // as null.
            return MapToT(_TryGetBestMatch(wavelength, key));
        }

        public void Add(double wavelength, string key, DoubleXYPositions positions)
        {
           _Add(key, MapFromT(wavelength, positions));
        }


        public static Point MapFromT(double wavelength, DoubleXYPositions values)
        {
            // These four key names must match the ones MapToT reads, or lookups will throw
            // KeyNotFoundException. Whether there is a second mirror is kept as 1 or 0.
            Dictionary<string, double> dictionary = new Dictionary<string, double>
            {
                {"X1", values.X1 },
                {"X2", values.X2 },
                {"Y1", values.Y1 },
                {"Y2", values.Y2 },
                {HasSecondMirrorKey, values.HasSecondMirror ? 1 : 0 },
            };
            return new Point
            {

                X = wavelength,
                Values = dictionary,
            };
        }
        public static DoubleXYPositions MapToT(Dictionary<string, double> values)
        {
            if (values == null)
            {
                return null;
            }

            // Maps stored before the second mirror was kept have no such value; they have both
            // mirrors' positions.
            return new DoubleXYPositions()
            {
                X1 = values["X1"],
                X2 = values["X2"],
                Y1 = values["Y1"],
                Y2 = values["Y2"],
                HasSecondMirror = !values.TryGetValue(HasSecondMirrorKey, out var hasSecondMirror) || hasSecondMirror >= 0.5,
            };
        }
    }
}

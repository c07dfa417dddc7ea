using System.Collections.Generic;
using BeamPositioning.Models;
using Utils.InterpolationMap;

namespace QuadrantsBeamPositioning.Calibration
{
    public class PrePositionMap : Map<Point>
    {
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
            // KeyNotFoundException.
            Dictionary<string, double> dictionary = new Dictionary<string, double>
            {
                {"X1", values.X1 },
                {"X2", values.X2 },
                {"Y1", values.Y1 },
                {"Y2", values.Y2 },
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

            return new DoubleXYPositions()
            {
                X1 = values["X1"],
                X2 = values["X2"],
                Y1 = values["Y1"],
                Y2 = values["Y2"],
            };
        }
    }
}

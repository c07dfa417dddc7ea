using System.Collections.Generic;
using System.Linq;

namespace Utils.InterpolationMap
{
    public class Point
    {
        public double X { get; set; }

        public Dictionary<string, double> Values { get; set; }
    }

    /// <summary>
    /// Named values stored at positions X, in separate lists per key. Public properties only, so
    /// the map round-trips through Json.NET.
    /// </summary>
    public class Map<T> where T : Point
    {
        public Dictionary<string, List<T>> Points { get; set; } = new Dictionary<string, List<T>>();

        /// <summary>
        /// Between two stored points of the key each value is interpolated linearly; outside them
        /// the values of the nearest end point are returned. Null when the key holds no point.
        /// </summary>
        public Dictionary<string, double> _TryGetBestMatch(double x, string key)
        {
            if (!Points.TryGetValue(key, out var points) || points.Count == 0)
            {
                return null;
            }

            var below = points.Where(p => p.X <= x).OrderBy(p => p.X).LastOrDefault();
            var above = points.Where(p => p.X >= x).OrderBy(p => p.X).FirstOrDefault();
            if (below == null)
            {
                return above.Values;
            }
            if (above == null || above.X == below.X)
            {
                return below.Values;
            }

            double t = (x - below.X) / (above.X - below.X);
            return below.Values.ToDictionary(v => v.Key, v => v.Value + t * (above.Values[v.Key] - v.Value));
        }

        /// <summary>
        /// A point stored before at the same X under the key is replaced.
        /// </summary>
        public void _Add(string key, T point)
        {
            if (!Points.TryGetValue(key, out var points))
            {
                points = new List<T>();
                Points[key] = points;
            }
            points.RemoveAll(p => p.X == point.X);
            points.Add(point);
        }

        public void _Delete(double x, string key)
        {
            if (Points.TryGetValue(key, out var points))
            {
                points.RemoveAll(p => p.X == x);
            }
        }
    }
}

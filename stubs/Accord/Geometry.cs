// Stand-in for Accord.NET's 3D geometry (Accord.Math, not served): a point and the plane through
// three points, A*x + B*y + C*z + Offset = 0, and the double-to-float conversion.
namespace Accord.Math
{
    public struct Point3
    {
        public Point3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }

    public class Plane
    {
        public Plane(float a, float b, float c, float offset)
        {
            A = a;
            B = b;
            C = c;
            Offset = offset;
        }

        public float A { get; }
        public float B { get; }
        public float C { get; }
        public float Offset { get; }

        public static Plane FromPoints(Point3 point1, Point3 point2, Point3 point3)
        {
            float ux = point2.X - point1.X, uy = point2.Y - point1.Y, uz = point2.Z - point1.Z;
            float vx = point3.X - point1.X, vy = point3.Y - point1.Y, vz = point3.Z - point1.Z;
            float a = uy * vz - uz * vy, b = uz * vx - ux * vz, c = ux * vy - uy * vx;
            return new Plane(a, b, c, -(a * point1.X + b * point1.Y + c * point1.Z));
        }
    }

    public static class ScalarConversions
    {
        public static float ToFloat(this double value) => (float)value;
    }
}

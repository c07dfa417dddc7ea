// Stands in for the GeometRi geometry library (not served): points, lines through two points and
// planes through three points in 3D, and where a line meets a plane. An intersection is a Point3d,
// the line itself when it lies in the plane, or null when the line runs parallel beside it.
using System;

namespace GeometRi
{
    public class Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        internal Point3d Add(double dx, double dy, double dz) => new Point3d(X + dx, Y + dy, Z + dz);

        public override string ToString() => $"Point3d ({X}, {Y}, {Z})";
    }

    public class Line3d
    {
        public Line3d(Point3d p1, Point3d p2)
        {
            Point = p1;
            DirX = p2.X - p1.X;
            DirY = p2.Y - p1.Y;
            DirZ = p2.Z - p1.Z;
            if (DirX == 0 && DirY == 0 && DirZ == 0)
            {
                throw new ArgumentException("Points are coincident");
            }
        }

        public Point3d Point { get; }
        internal double DirX { get; }
        internal double DirY { get; }
        internal double DirZ { get; }

        public object IntersectionWith(Plane3d plane)
        {
            double denominator = plane.A * DirX + plane.B * DirY + plane.C * DirZ;
            double distance = plane.A * Point.X + plane.B * Point.Y + plane.C * Point.Z + plane.D;
            double scale = Math.Sqrt(plane.A * plane.A + plane.B * plane.B + plane.C * plane.C) *
                           Math.Sqrt(DirX * DirX + DirY * DirY + DirZ * DirZ);
            if (Math.Abs(denominator) <= 1e-12 * scale)
            {
                return Math.Abs(distance) <= 1e-12 * Math.Sqrt(plane.A * plane.A + plane.B * plane.B + plane.C * plane.C) ? this : null;
            }

            double t = -distance / denominator;
            return Point.Add(t * DirX, t * DirY, t * DirZ);
        }
    }

    public class Plane3d
    {
        public Plane3d(Point3d p1, Point3d p2, Point3d p3)
        {
            double ux = p2.X - p1.X, uy = p2.Y - p1.Y, uz = p2.Z - p1.Z;
            double vx = p3.X - p1.X, vy = p3.Y - p1.Y, vz = p3.Z - p1.Z;
            A = uy * vz - uz * vy;
            B = uz * vx - ux * vz;
            C = ux * vy - uy * vx;
            if (A == 0 && B == 0 && C == 0)
            {
                throw new ArgumentException("Points are collinear");
            }
            D = -(A * p1.X + B * p1.Y + C * p1.Z);
        }

        /// <summary>
        /// The plane is A*x + B*y + C*z + D = 0.
        /// </summary>
        public double A { get; }
        public double B { get; }
        public double C { get; }
        public double D { get; }
    }
}

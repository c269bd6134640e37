// Stand-in for Rhino's Rhino.Geometry.Point2d and Vector2d: plane points and directions.
using System;

namespace Rhino.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y);

        public static Vector2d operator /(Vector2d v, double s) => new Vector2d(v.X / s, v.Y / s);
    }
}

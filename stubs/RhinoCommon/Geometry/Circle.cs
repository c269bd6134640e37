// Stand-in for Rhino's Rhino.Geometry.Circle: a plane and a radius about its origin.
using System;

namespace Rhino.Geometry
{
    public struct Circle
    {
        public Circle(Plane plane, double radius)
        {
            Plane = plane;
            Radius = radius;
        }

        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius)
        {
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
        public double Circumference => 2 * Math.PI * Math.Abs(Radius);

        public Point3d PointAt(double angle) => Plane.PointAt(Math.Cos(angle) * Radius, Math.Sin(angle) * Radius);
    }
}

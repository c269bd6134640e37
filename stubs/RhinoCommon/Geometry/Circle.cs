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

        public Circle(Plane plane, Point3d center, double radius) : this(new Plane(center, plane.XAxis, plane.YAxis), radius)
        {
        }

        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius)
        {
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
        public bool IsValid => Plane.IsValid && Radius > 0;
        public double Circumference => 2 * Math.PI * Math.Abs(Radius);

        public NurbsCurve ToNurbsCurve() => NurbsCurve.FromArc(this, 0, 2 * Math.PI, new Interval(0, Circumference));

        public Point3d PointAt(double angle) => Plane.PointAt(Math.Cos(angle) * Radius, Math.Sin(angle) * Radius);
    }
}

// Stand-in for Rhino's Rhino.Geometry.Plane: an origin and three unit axes.
using System;

namespace Rhino.Geometry
{
    public struct Plane
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            normal.Unitize();
            Vector3d x = Vector3d.Zero;
            x.PerpendicularTo(normal);
            Origin = origin;
            ZAxis = normal;
            XAxis = x;
            YAxis = Vector3d.CrossProduct(normal, x);
        }

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            xDirection.Unitize();
            Vector3d z = Vector3d.CrossProduct(xDirection, yDirection);
            z.Unitize();
            Origin = origin;
            XAxis = xDirection;
            ZAxis = z;
            YAxis = Vector3d.CrossProduct(z, xDirection);
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };

        public bool IsValid => Origin.IsValid && Math.Abs(XAxis.Length - 1) < 1e-6 && Math.Abs(YAxis.Length - 1) < 1e-6 && Math.Abs(ZAxis.Length - 1) < 1e-6;

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;

        public bool ClosestParameter(Point3d point, out double s, out double t)
        {
            Vector3d d = point - Origin;
            s = d * XAxis;
            t = d * YAxis;
            return IsValid;
        }

        // Signed: positive on the side the normal points to.
        public double DistanceTo(Point3d point) => (point - Origin) * ZAxis;

        public bool Transform(Transform xform)
        {
            Point3d origin = xform * Origin;
            Vector3d x = (xform * (Origin + XAxis)) - origin, y = (xform * (Origin + YAxis)) - origin;
            this = new Plane(origin, x, y);
            return IsValid;
        }
    }
}

// Stand-in for Rhino's Rhino.Geometry.Plane: an origin and three unit axes.
using System;
using System.Collections.Generic;
using System.Linq;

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

        public static Plane WorldZX => new Plane(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis);

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };

        public bool IsValid => Origin.IsValid && Math.Abs(XAxis.Length - 1) < 1e-6 && Math.Abs(YAxis.Length - 1) < 1e-6 && Math.Abs(ZAxis.Length - 1) < 1e-6;

        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane) => FitPlaneToPoints(points, out plane, out _);

        // Least squares: through the centroid, normal along the covariance's least direction (largest
        // component positive); the deviation is the farthest point's distance.
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane, out double maximumDeviation)
        {
            var pts = points.ToList();
            plane = Unset;
            maximumDeviation = 0;
            if (pts.Count < 3)
                return PlaneFitResult.Failure;
            Point3d c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            if (pts.All(p => p.DistanceTo(c) <= RhinoMath.ZeroTolerance))
                return PlaneFitResult.Failure;
            var m = new double[3, 3];
            foreach (Point3d p in pts)
            {
                double[] d = { p.X - c.X, p.Y - c.Y, p.Z - c.Z };
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        m[i, j] -= d[i] * d[j];
            }
            double shift = -(m[0, 0] + m[1, 1] + m[2, 2]);
            for (int i = 0; i < 3; i++)
                m[i, i] += shift;
            // Power iteration on (trace I - covariance) finds the covariance's smallest eigenvector.
            var n = new Vector3d(0.577, 0.578, 0.579);
            for (int k = 0; k < 200; k++)
            {
                n = new Vector3d(m[0, 0] * n.X + m[0, 1] * n.Y + m[0, 2] * n.Z, m[1, 0] * n.X + m[1, 1] * n.Y + m[1, 2] * n.Z, m[2, 0] * n.X + m[2, 1] * n.Y + m[2, 2] * n.Z);
                if (!n.Unitize())
                    return PlaneFitResult.Failure;
            }
            if (new[] { n.X, n.Y, n.Z }.OrderByDescending(Math.Abs).First() < 0)
                n = -n;
            var fit = new Plane(c, n);
            plane = fit;
            maximumDeviation = pts.Max(p => Math.Abs(fit.DistanceTo(p)));
            return PlaneFitResult.Success;
        }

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

        public bool Rotate(double angle, Vector3d axis, Point3d centerOfRotation) => Transform(Geometry.Transform.Rotation(angle, axis, centerOfRotation));

        public bool Transform(Transform xform)
        {
            Point3d origin = xform * Origin;
            Vector3d x = (xform * (Origin + XAxis)) - origin, y = (xform * (Origin + YAxis)) - origin;
            this = new Plane(origin, x, y);
            return IsValid;
        }
    }
}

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

        /// <summary>
        /// Only the origin and the axis lengths are checked here, so a skewed or left-handed frame
        /// of unit axes counts as valid in this stub; Rhino's Plane.IsValid also requires the axes
        /// to form a right-handed orthonormal frame.
        /// </summary>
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
                        m[i, j] += d[i] * d[j];
            }
            // Jacobi rotations turn the covariance diagonal; the columns of v gather its eigenvectors.
            var v = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
                foreach (var (a, b) in new[] { (0, 1), (0, 2), (1, 2) })
                {
                    if (m[a, b] == 0)
                        continue;
                    double theta = (m[b, b] - m[a, a]) / (2 * m[a, b]);
                    double t = (theta >= 0 ? 1 : -1) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1)), cos = 1 / Math.Sqrt(t * t + 1), sin = t * cos;
                    for (int k = 0; k < 3; k++)
                    {
                        (m[k, a], m[k, b]) = (cos * m[k, a] - sin * m[k, b], sin * m[k, a] + cos * m[k, b]);
                        (v[k, a], v[k, b]) = (cos * v[k, a] - sin * v[k, b], sin * v[k, a] + cos * v[k, b]);
                    }
                    for (int k = 0; k < 3; k++)
                        (m[a, k], m[b, k]) = (cos * m[a, k] - sin * m[b, k], sin * m[a, k] + cos * m[b, k]);
                }
            int least = Enumerable.Range(0, 3).OrderBy(i => m[i, i]).First();
            var n = new Vector3d(v[0, least], v[1, least], v[2, least]);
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

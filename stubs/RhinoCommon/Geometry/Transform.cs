// Stand-in for Rhino's Rhino.Geometry.Transform: a 4x4 matrix acting on points (w = 1) and vectors (w = 0).
using System;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Transform
    {
        public double M00, M01, M02, M03;
        public double M10, M11, M12, M13;
        public double M20, M21, M22, M23;
        public double M30, M31, M32, M33;

        /// <summary>
        /// Only M00 and M33 are unset here and the other entries stay zero, while Rhino's
        /// Transform.Unset fills all sixteen entries with RhinoMath.UnsetValue; IsValid is false
        /// for both.
        /// </summary>
        public static Transform Unset => new Transform { M00 = RhinoMath.UnsetValue, M33 = RhinoMath.UnsetValue };

        public bool IsValid => ToArray().Cast<double>().All(RhinoMath.IsValidDouble);

        public bool IsIdentity => ToArray().Cast<double>().Select((v, i) => v == (i % 5 == 0 ? 1 : 0)).All(b => b);

        // Straight onto the plane along its normal.
        public static Transform PlanarProjection(Plane plane)
        {
            Vector3d n = plane.Normal;
            double d = (plane.Origin - Point3d.Origin) * n;
            Transform t = Identity;
            t.M00 = 1 - n.X * n.X; t.M01 = -n.X * n.Y; t.M02 = -n.X * n.Z; t.M03 = d * n.X;
            t.M10 = -n.Y * n.X; t.M11 = 1 - n.Y * n.Y; t.M12 = -n.Y * n.Z; t.M13 = d * n.Y;
            t.M20 = -n.Z * n.X; t.M21 = -n.Z * n.Y; t.M22 = 1 - n.Z * n.Z; t.M23 = d * n.Z;
            return t;
        }

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Translation(double dx, double dy, double dz)
        {
            Transform t = Identity;
            t.M03 = dx;
            t.M13 = dy;
            t.M23 = dz;
            return t;
        }

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        public static Transform Scale(Point3d anchor, double scaleFactor)
        {
            Transform t = Identity;
            t.M00 = t.M11 = t.M22 = scaleFactor;
            t.M03 = anchor.X * (1 - scaleFactor);
            t.M13 = anchor.Y * (1 - scaleFactor);
            t.M23 = anchor.Z * (1 - scaleFactor);
            return t;
        }

        // Reflection in the plane.
        public static Transform Mirror(Plane mirrorPlane)
        {
            Vector3d n = mirrorPlane.Normal;
            Transform t = Identity;
            double[] v = { n.X, n.Y, n.Z };
            double d = (mirrorPlane.Origin - Point3d.Origin) * n;
            t.M00 = 1 - 2 * v[0] * v[0]; t.M01 = -2 * v[0] * v[1]; t.M02 = -2 * v[0] * v[2];
            t.M10 = -2 * v[1] * v[0]; t.M11 = 1 - 2 * v[1] * v[1]; t.M12 = -2 * v[1] * v[2];
            t.M20 = -2 * v[2] * v[0]; t.M21 = -2 * v[2] * v[1]; t.M22 = 1 - 2 * v[2] * v[2];
            t.M03 = 2 * d * v[0];
            t.M13 = 2 * d * v[1];
            t.M23 = 2 * d * v[2];
            return t;
        }

        // Right-handed rotation by angle about the axis through center.
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            rotationAxis.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            double x = rotationAxis.X, y = rotationAxis.Y, z = rotationAxis.Z;
            Transform r = Identity;
            r.M00 = t * x * x + c; r.M01 = t * x * y - s * z; r.M02 = t * x * z + s * y;
            r.M10 = t * x * y + s * z; r.M11 = t * y * y + c; r.M12 = t * y * z - s * x;
            r.M20 = t * x * z - s * y; r.M21 = t * y * z + s * x; r.M22 = t * z * z + c;
            Vector3d center = new Vector3d(rotationCenter.X, rotationCenter.Y, rotationCenter.Z), turned = center;
            turned.Transform(r);
            r.M03 = center.X - turned.X;
            r.M13 = center.Y - turned.Y;
            r.M23 = center.Z - turned.Z;
            return r;
        }

        // Takes a point's coordinates in plane a to the same coordinates in plane b.
        public static Transform PlaneToPlane(Plane a, Plane b)
        {
            Vector3d[] from = { a.XAxis, a.YAxis, a.ZAxis };
            Vector3d[] to = { b.XAxis, b.YAxis, b.ZAxis };
            var m = new double[3, 3];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    for (int k = 0; k < 3; k++)
                        m[r, c] += Get(to[k], r) * Get(from[k], c);
            Transform t = Identity;
            t.M00 = m[0, 0]; t.M01 = m[0, 1]; t.M02 = m[0, 2];
            t.M10 = m[1, 0]; t.M11 = m[1, 1]; t.M12 = m[1, 2];
            t.M20 = m[2, 0]; t.M21 = m[2, 1]; t.M22 = m[2, 2];
            Vector3d origin = new Vector3d(a.Origin.X, a.Origin.Y, a.Origin.Z);
            origin.Transform(t);
            t.M03 = b.Origin.X - origin.X;
            t.M13 = b.Origin.Y - origin.Y;
            t.M23 = b.Origin.Z - origin.Z;
            return t;
        }

        private static double Get(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;

        // The factor by which lengths grow, when the transform is a similarity; else 0.
        internal double SimilarityScale
        {
            get
            {
                Vector3d x = new Vector3d(M00, M10, M20), y = new Vector3d(M01, M11, M21), z = new Vector3d(M02, M12, M22);
                double s = x.Length, eps = 1e-9 * Math.Max(1.0, s);
                bool similar = M30 == 0 && M31 == 0 && M32 == 0 && M33 == 1 &&
                    Math.Abs(y.Length - s) <= eps && Math.Abs(z.Length - s) <= eps &&
                    Math.Abs(x * y) <= eps * s && Math.Abs(y * z) <= eps * s && Math.Abs(x * z) <= eps * s;
                return similar ? s : 0.0;
            }
        }

        public static Transform operator *(Transform a, Transform b)
        {
            double[,] x = a.ToArray(), y = b.ToArray(), r = new double[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i, j] += x[i, k] * y[k, j];
            return new Transform
            {
                M00 = r[0, 0], M01 = r[0, 1], M02 = r[0, 2], M03 = r[0, 3],
                M10 = r[1, 0], M11 = r[1, 1], M12 = r[1, 2], M13 = r[1, 3],
                M20 = r[2, 0], M21 = r[2, 1], M22 = r[2, 2], M23 = r[2, 3],
                M30 = r[3, 0], M31 = r[3, 1], M32 = r[3, 2], M33 = r[3, 3],
            };
        }

        public static Point3d operator *(Transform t, Point3d p)
        {
            // Here w is used as it is, so a zero w gives infinite or NaN coordinates; Rhino's
            // point transform divides only by a nonzero w and otherwise leaves the coordinates
            // undivided.
            double w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
            return new Point3d(
                (t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03) / w,
                (t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13) / w,
                (t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23) / w);
        }

        private double[,] ToArray() => new[,]
        {
            { M00, M01, M02, M03 }, { M10, M11, M12, M13 }, { M20, M21, M22, M23 }, { M30, M31, M32, M33 },
        };
    }
}

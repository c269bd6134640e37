// Stand-in for Rhino's Rhino.Geometry.NurbsCurve: degree, control points with weights and a full knot vector;
// clamped or periodic (unclamped), evaluated exactly from its B-spline basis.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class NurbsCurve : Curve
    {
        private int degree;
        private Point3d[] cv;
        private double[] w;
        private double[] knots;

        internal NurbsCurve(int degree, Point3d[] points, double[] weights, double[] knots)
        {
            this.degree = degree;
            cv = points;
            w = weights ?? points.Select(_ => 1.0).ToArray();
            this.knots = knots;
        }

        public override Interval Domain
        {
            get => new Interval(knots[degree], knots[cv.Length]);
            set
            {
                Interval d = Domain;
                knots = knots.Select(k => value.ParameterAt(d.NormalizedParameterAt(k))).ToArray();
                Changed();
            }
        }

        private int FindSpan(double t) => FindSpan(knots, degree, cv.Length, t);

        // The span of t in a knot vector of count control points: the last with knots[span] <= t, up to count - 1.
        internal static int FindSpan(double[] knots, int degree, int n, double t)
        {
            if (t >= knots[n])
                return n - 1;
            int span = degree;
            while (span < n - 1 && knots[span + 1] <= t)
                span++;
            return span;
        }

        // The degree + 1 basis values at t that are not zero, for control points span - degree .. span.
        internal static double[] BasisFunctions(int span, double t, int p, double[] u)
        {
            var n = new double[p + 1];
            var left = new double[p + 1];
            var right = new double[p + 1];
            n[0] = 1;
            for (int j = 1; j <= p; j++)
            {
                left[j] = t - u[span + 1 - j];
                right[j] = u[span + j] - t;
                double saved = 0;
                for (int r = 0; r < j; r++)
                {
                    double temp = n[r] / (right[r + 1] + left[j - r]);
                    n[r] = saved + right[r + 1] * temp;
                    saved = left[j - r] * temp;
                }
                n[j] = saved;
            }
            return n;
        }

        /// <summary>
        /// A parameter outside the domain is clamped to the nearer end here, whereas Rhino
        /// evaluates the end span beyond the domain.
        /// </summary>
        public override Point3d PointAt(double t)
        {
            Interval d = Domain;
            t = Math.Max(d.T0, Math.Min(d.T1, t));
            int span = FindSpan(t);
            double[] n = BasisFunctions(span, t, degree, knots);
            double x = 0, y = 0, z = 0, weight = 0;
            for (int j = 0; j <= degree; j++)
            {
                int i = span - degree + j;
                double f = n[j] * w[i];
                x += cv[i].X * f;
                y += cv[i].Y * f;
                z += cv[i].Z * f;
                weight += f;
            }
            return new Point3d(x / weight, y / weight, z / weight);
        }

        // Each span in 4 x degree even steps (one at degree 1), each step cut in ceil(sqrt(b / 8e-4)) equal pieces: b, the
        // larger second difference at its ends (carried on linearly at the span's ends), is about |C''| h^2, so that
        // each piece's chord lies within 1e-4 of the curve.
        internal override IEnumerable<double> SampleParameters()
        {
            int steps = degree == 1 ? 1 : 4 * degree;
            Interval d = Domain;
            var spans = knots.Where(k => k >= d.T0 && k <= d.T1).Distinct().ToList();
            yield return spans[0];
            for (int s = 1; s < spans.Count; s++)
            {
                double[] t = Enumerable.Range(0, steps + 1).Select(i => spans[s - 1] + (spans[s] - spans[s - 1]) * i / steps).ToArray();
                Point3d[] p = degree == 1 ? null : t.Select(PointAt).ToArray();
                double Bend(int i) => i < 1 ? 2 * Bend(1) - Bend(2) : i >= steps ? 2 * Bend(steps - 1) - Bend(steps - 2) : ((p[i - 1] - p[i]) + (p[i + 1] - p[i])).Length;
                for (int i = 1; i <= steps; i++)
                {
                    int n = degree == 1 ? 1 : Math.Max(1, Math.Min(1024, (int)Math.Ceiling(Math.Sqrt(Math.Max(Bend(i - 1), Bend(i)) / 8e-4))));
                    for (int k = 1; k <= n; k++)
                        yield return k == n ? t[i] : t[i - 1] + (t[i] - t[i - 1]) * k / n;
                }
            }
        }

        internal override Interval SmoothSpanAt(double t)
        {
            int span = FindSpan(t);
            return new Interval(knots[span], knots[span + 1]);
        }

        public override Curve DuplicateCurve() => new NurbsCurve(degree, (Point3d[])cv.Clone(), (double[])w.Clone(), (double[])knots.Clone());

        public override NurbsCurve ToNurbsCurve() => (NurbsCurve)DuplicateCurve();

        /// <summary>
        /// Moves the Euclidean control points and keeps the weights, whereas Rhino transforms the
        /// homogeneous control points. The two agree for affine transforms but not for projective
        /// ones.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            cv = cv.Select(p => xform * p).ToArray();
            Changed();
            return true;
        }

        public override bool Reverse()
        {
            Array.Reverse(cv);
            Array.Reverse(w);
            knots = knots.Select(k => -k).Reverse().ToArray();
            Changed();
            return true;
        }

        internal override bool Morph(SpaceMorph morph)
        {
            if (!morph.PreserveStructure)
            {
                NurbsCurve fine = FromPolyline(SamplePoints.ToList(), Sample.T.ToList());
                degree = 1;
                cv = fine.cv;
                w = fine.w;
                knots = fine.knots;
            }
            cv = cv.Select(morph.MorphPoint).ToArray();
            Changed();
            return true;
        }

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = degree == 1 ? new Polyline(cv) : null;
            return polyline != null;
        }

        internal override bool MoveEnd(Point3d point)
        {
            if (cv.Length <= 3)
                return false;
            cv[cv.Length - 1] = point;
            return true;
        }

        // Boehm's knot insertion, in homogeneous coordinates.
        private void InsertKnot(double t)
        {
            int span = FindSpan(t), n = cv.Length;
            var q = new Point3d[n + 1];
            var qw = new double[n + 1];
            for (int i = 0; i <= n; i++)
            {
                if (i <= span - degree)
                {
                    q[i] = cv[i];
                    qw[i] = w[i];
                }
                else if (i > span)
                {
                    q[i] = cv[i - 1];
                    qw[i] = w[i - 1];
                }
                else
                {
                    double a = (t - knots[i]) / (knots[i + degree] - knots[i]);
                    qw[i] = (1 - a) * w[i - 1] + a * w[i];
                    q[i] = ((cv[i - 1] * (w[i - 1] * (1 - a))) + (cv[i] * (w[i] * a))) / qw[i];
                }
            }
            var k = knots.ToList();
            k.Insert(span + 1, t);
            cv = q;
            w = qw;
            knots = k.ToArray();
        }

        private int Multiplicity(double t) => knots.Count(k => k == t);

        internal override Curve TrimCore(double t0, double t1)
        {
            var c = (NurbsCurve)DuplicateCurve();
            while (c.Multiplicity(t0) < degree)
                c.InsertKnot(t0);
            while (c.Multiplicity(t1) < degree)
                c.InsertKnot(t1);
            int first = Array.LastIndexOf(c.knots, t0) - degree;
            var inner = c.knots.Where(k => k > t0 && k < t1).ToList();
            int count = inner.Count + degree + 1;
            var knotsOut = Enumerable.Repeat(t0, degree + 1).Concat(inner).Concat(Enumerable.Repeat(t1, degree + 1)).ToArray();
            return new NurbsCurve(degree, c.cv.Skip(first).Take(count).ToArray(), c.w.Skip(first).Take(count).ToArray(), knotsOut);
        }

        internal override bool ChangeSeam(double t)
        {
            Interval d = Domain;
            var head = (NurbsCurve)TrimCore(t, d.T1);
            var tail = (NurbsCurve)TrimCore(d.T0, t);
            tail.Domain = new Interval(d.T1, t + d.Length);
            double scale = head.w[head.w.Length - 1] / tail.w[0];
            cv = head.cv.Concat(tail.cv.Skip(1)).ToArray();
            w = head.w.Concat(tail.w.Skip(1).Select(x => x * scale)).ToArray();
            knots = head.knots.Take(head.knots.Length - 1).Concat(tail.knots.Skip(degree + 1)).ToArray();
            return true;
        }

        // The points as control points: clamped, or periodic (closed and smooth, the first points repeated).
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            var p = points.ToList();
            if (!periodic)
                return FromControlPoints(p, degree);
            if (p.Count > 1 && p[0] == p[p.Count - 1])
                p.RemoveAt(p.Count - 1);
            if (degree < 1 || p.Count <= degree)
                return null;
            int count = p.Count + degree;
            var k = Enumerable.Range(0, count + degree + 1).Select(i => (double)(i - degree)).ToArray();
            return new NurbsCurve(degree, Enumerable.Range(0, count).Select(i => p[i % p.Count]).ToArray(), null, k);
        }

        // Clamped, with uniform interior knots; the degree drops to fit few points.
        internal static NurbsCurve FromControlPoints(List<Point3d> points, int degree)
        {
            degree = Math.Min(degree, points.Count - 1);
            if (degree < 1)
                return null;
            int n = points.Count;
            var k = new double[n + degree + 1];
            for (int i = 0; i < k.Length; i++)
                k[i] = Math.Max(0, Math.Min(n - degree, i - degree));
            return new NurbsCurve(degree, points.ToArray(), null, k);
        }

        internal static NurbsCurve FromPolyline(List<Point3d> points, List<double> parameters)
        {
            var k = new List<double> { parameters[0] };
            k.AddRange(parameters);
            k.Add(parameters[parameters.Count - 1]);
            return new NurbsCurve(1, points.ToArray(), null, k.ToArray());
        }

        // Rational quadratic pieces of at most a quarter turn each.
        internal static NurbsCurve FromArc(Circle circle, double angle0, double angle1, Interval domain)
        {
            double sweep = angle1 - angle0;
            int pieces = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 2) - 1e-9));
            double step = sweep / pieces, wm = Math.Cos(step / 2);
            var points = new List<Point3d>();
            var weights = new List<double>();
            var k = new List<double> { domain.T0, domain.T0, domain.T0 };
            for (int i = 0; i < pieces; i++)
            {
                double a = angle0 + i * step;
                points.Add(circle.PointAt(a));
                weights.Add(1);
                Point3d mid = circle.PointAt(a + step / 2);
                points.Add(circle.Center + (mid - circle.Center) / wm);
                weights.Add(wm);
                double kt = domain.ParameterAt((double)(i + 1) / pieces);
                k.Add(kt);
                k.Add(kt);
            }
            points.Add(circle.PointAt(angle1));
            weights.Add(1);
            k.Add(domain.T1);
            return new NurbsCurve(2, points.ToArray(), weights.ToArray(), k.ToArray());
        }

        // Global interpolation: clamped with averaged knots for an open list; periodic when the
        // last point repeats the first. Parameters by chord length, or uniform.
        internal static NurbsCurve Interpolate(List<Point3d> points, int degree, CurveKnotStyle style)
        {
            bool closed = points.Count > 3 && points[0].DistanceTo(points[points.Count - 1]) <= RhinoMath.ZeroTolerance;
            List<Point3d> q = closed ? points.Take(points.Count - 1).ToList() : points;
            if (q.Count < 2 || degree < 1)
                return null;
            var u = new List<double> { 0 };
            for (int i = 1; i < points.Count; i++)
            {
                double step = style == CurveKnotStyle.Uniform ? 1 : points[i].DistanceTo(points[i - 1]);
                if (step <= RhinoMath.ZeroTolerance)
                    return null;
                u.Add(u[i - 1] + step);
            }
            int m = q.Count;
            double[] knots;
            int count;
            if (closed)
            {
                double period = u[m];
                degree = Math.Min(degree, m - 1);
                count = m + degree;
                knots = new double[count + degree + 1];
                for (int i = 0; i < knots.Length; i++)
                {
                    int j = i - degree;
                    knots[i] = j < 0 ? u[j + m] - period : j > m ? u[j - m] + period : u[j];
                }
            }
            else
            {
                degree = Math.Min(degree, m - 1);
                count = m;
                knots = new double[m + degree + 1];
                for (int i = 0; i <= degree; i++)
                {
                    knots[i] = u[0];
                    knots[knots.Length - 1 - i] = u[m - 1];
                }
                for (int j = 1; j < m - degree; j++)
                    knots[j + degree] = u.Skip(j).Take(degree).Average();
            }
            var shape = new NurbsCurve(degree, new Point3d[count], null, knots);
            var a = new double[m, m];
            for (int k = 0; k < m; k++)
            {
                int span = shape.FindSpan(u[k]);
                double[] n = BasisFunctions(span, u[k], degree, knots);
                for (int j = 0; j <= degree; j++)
                    a[k, (span - degree + j) % m] += n[j];
            }
            Point3d[] solved = Solve(a, q);
            if (solved == null)
                return null;
            for (int i = 0; i < count; i++)
                shape.cv[i] = solved[i % m];
            return shape;
        }

        // Gaussian elimination with partial pivoting, for x, y and z at once.
        private static Point3d[] Solve(double[,] a, List<Point3d> b)
        {
            int n = b.Count;
            var rhs = b.ToArray();
            for (int c = 0; c < n; c++)
            {
                int pivot = c;
                for (int r = c + 1; r < n; r++)
                    if (Math.Abs(a[r, c]) > Math.Abs(a[pivot, c]))
                        pivot = r;
                if (Math.Abs(a[pivot, c]) < 1e-14)
                    return null;
                for (int k = 0; k < n; k++)
                    (a[c, k], a[pivot, k]) = (a[pivot, k], a[c, k]);
                (rhs[c], rhs[pivot]) = (rhs[pivot], rhs[c]);
                for (int r = c + 1; r < n; r++)
                {
                    double f = a[r, c] / a[c, c];
                    if (f == 0)
                        continue;
                    for (int k = c; k < n; k++)
                        a[r, k] -= f * a[c, k];
                    rhs[r] = new Point3d(rhs[r].X - f * rhs[c].X, rhs[r].Y - f * rhs[c].Y, rhs[r].Z - f * rhs[c].Z);
                }
            }
            var x = new Point3d[n];
            for (int r = n - 1; r >= 0; r--)
            {
                Point3d s = rhs[r];
                for (int k = r + 1; k < n; k++)
                    s = new Point3d(s.X - a[r, k] * x[k].X, s.Y - a[r, k] * x[k].Y, s.Z - a[r, k] * x[k].Z);
                x[r] = s / a[r, r];
            }
            return x;
        }

        public override string ToString() => "NURBS Curve (degree " + degree + ", " + cv.Length + " control points, length " + GetLength().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ")";
    }
}

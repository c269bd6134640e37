// Stand-in for Rhino's Rhino.Geometry.Curve: the base of every curve. Each curve keeps its defining data
// and evaluates PointAt exactly; lengths, closest points, planes, divisions and frames are worked out on
// a fine polyline sampled from it, whose parameters are the curve's own.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public abstract class Curve : GeometryBase
    {
        private Sampled sampled;

        internal sealed class Sampled
        {
            public double[] T;
            public Point3d[] P;
            public double[] S;
            public bool Valid;
            private int[] byMinX;
            private Tuple<Plane, PathD> projected;

            // The points in a plane's coordinates, the closing one left out; the last plane's is kept.
            public PathD ProjectedTo(Plane plane, bool closed)
            {
                var last = projected;
                if (last != null && Same(last.Item1, plane))
                    return last.Item2;
                var path = new PathD(P.Length);
                foreach (Point3d p in P)
                {
                    plane.ClosestParameter(p, out double u, out double v);
                    path.Add(new PointD(u, v));
                }
                if (closed && path.Count > 1)
                    path.RemoveAt(path.Count - 1);
                projected = Tuple.Create(plane, path);
                return path;
            }

            private static bool Same(Plane a, Plane b) => a.Origin == b.Origin &&
                a.XAxis.X == b.XAxis.X && a.XAxis.Y == b.XAxis.Y && a.XAxis.Z == b.XAxis.Z &&
                a.YAxis.X == b.YAxis.X && a.YAxis.Y == b.YAxis.Y && a.YAxis.Z == b.YAxis.Z;
            private double widest;

            // Segment i runs from P[i - 1] to P[i]; these are the segments ordered by their least X.
            public int[] SegmentsByMinX(out double widestSegment)
            {
                int[] order = byMinX;
                if (order == null)
                {
                    order = Enumerable.Range(1, P.Length - 1).OrderBy(i => Math.Min(P[i - 1].X, P[i].X)).ToArray();
                    widest = Enumerable.Range(1, P.Length - 1).Select(i => Math.Abs(P[i].X - P[i - 1].X)).DefaultIfEmpty(0).Max();
                    byMinX = order;
                }
                widestSegment = widest;
                return order;
            }
        }

        public abstract Interval Domain { get; set; }

        public abstract Point3d PointAt(double t);

        public abstract Curve DuplicateCurve();

        public override GeometryBase Duplicate() => DuplicateCurve();

        // Turns the direction; the domain [a, b] becomes [-b, -a].
        public abstract bool Reverse();

        /// <summary>
        /// The base gives null in this stub, whereas Rhino's Curve.ToNurbsCurve returns a NURBS
        /// form of any curve.
        /// </summary>
        public virtual NurbsCurve ToNurbsCurve() => null;

        public virtual bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            return false;
        }

        // Ascending parameters from Domain.T0 to Domain.T1 whose points make the fine polyline.
        internal abstract IEnumerable<double> SampleParameters();

        // The piece over [t0, t1], t0 < t1 inside the domain, with that domain.
        internal abstract Curve TrimCore(double t0, double t1);

        internal virtual bool MoveEnd(Point3d point) => false;

        internal virtual bool ChangeSeam(double t) => false;

        protected void Changed() => sampled = null;

        internal Sampled Sample
        {
            get
            {
                Sampled s = sampled;
                if (s != null)
                    return s;
                double[] t = SampleParameters().ToArray();
                var p = new Point3d[t.Length];
                var len = new double[t.Length];
                for (int i = 0; i < t.Length; i++)
                {
                    p[i] = PointAt(t[i]);
                    if (i > 0)
                        len[i] = len[i - 1] + p[i - 1].DistanceTo(p[i]);
                }
                s = new Sampled { T = t, P = p, S = len, Valid = p.Length >= 2 && len[len.Length - 1] > RhinoMath.ZeroTolerance && p.All(q => q.IsValid) };
                sampled = s;
                return s;
            }
        }

        internal Point3d[] SamplePoints => Sample.P;

        public override bool IsValid => Sample.Valid;

        public virtual bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) <= 1e-8 && GetLength() > 1e-8;

        public Point3d PointAtStart => PointAt(Domain.T0);

        public Point3d PointAtEnd => PointAt(Domain.T1);

        public Vector3d TangentAtStart => TangentAt(Domain.T0);

        // The angle between the tangents just before and at t; 0 where the curve is smooth or ends.
        internal double KinkAt(double t)
        {
            Interval d = Domain;
            double h = 1e-6 * Math.Abs(d.Length);
            if (t - 2 * h < d.Min || t + h > d.Max)
                return 0;
            return Vector3d.VectorAngle(TangentAt(t - 2 * h), TangentAt(t));
        }

        // The corner strictly between t0 and t1 that is nearest t0: a parameter of the fine polyline (which holds every knot,
        // vertex and segment end) where the direction of travel turns by more than Rhino's default 1 degree. The locus
        // kind also reports t1 at an end of a closed curve that turns so over its seam. t is unset where none is found.
        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            Interval d = Domain;
            // Every continuity kind is tested only as a turn of direction by more than 1 degree;
            // the kind matters only for the locus check at the seam. Rhino's tells C0, C1, C2, G1
            // and G2 apart, so it also reports breaks in curvature or speed.
            double angle = RhinoMath.ToRadians(1.0), lo = Math.Min(t0, t1), hi = Math.Max(t0, t1);
            // The travel into x (side -1) or out of it (side 1); where the curve stands still there (stacked control
            // points), the step widens until it moves clear of rounding.
            Vector3d Travel(double x, int side)
            {
                Point3d p = PointAt(x);
                Vector3d v = Vector3d.Zero;
                for (int k = 0; k < 6 && v.Length <= 1e-12 * (1 + Math.Abs(p.X) + Math.Abs(p.Y) + Math.Abs(p.Z)); k++)
                {
                    double h = 1e-7 * Math.Pow(10, k) * Math.Abs(d.Length);
                    v = side > 0 ? PointAt(x + h) - p : p - PointAt(x - h);
                }
                return v / v.Length;
            }
            IEnumerable<double> along = t1 > t0 ? Sample.T : Enumerable.Reverse(Sample.T);
            t = along.Where(x => x > lo && x < hi && Vector3d.VectorAngle(Travel(x, -1), Travel(x, 1)) > angle)
                .DefaultIfEmpty(RhinoMath.UnsetValue).First();
            if (t == RhinoMath.UnsetValue && continuityType == Continuity.G1_locus_continuous && t0 != t1 && IsClosed &&
                (t1 == d.T0 || t1 == d.T1) && Vector3d.VectorAngle(Travel(d.T1, -1), Travel(d.T0, 1)) > angle)
                t = t1;
            return t != RhinoMath.UnsetValue;
        }

        public virtual double GetLength() => Sample.S[Sample.S.Length - 1];

        public Vector3d TangentAt(double t)
        {
            Interval d = Domain;
            double h = 1e-7 * Math.Abs(d.Length);
            Vector3d v = t + h <= d.Max ? PointAt(t + h) - PointAt(t) : PointAt(t) - PointAt(t - h);
            v.Unitize();
            return v;
        }

        // The smooth piece of the curve that holds t, from the right: a span, a segment, or the domain.
        internal virtual Interval SmoothSpanAt(double t) => Domain;

        // (C' x C'') x C' / |C'|^4 by central differences of the exact evaluation, inside one smooth piece.
        public virtual Vector3d CurvatureAt(double t)
        {
            Interval d = SmoothSpanAt(t);
            double h = 1e-3 * Math.Abs(d.Length);
            t = Math.Max(d.Min + h, Math.Min(d.Max - h, t));
            Point3d p0 = PointAt(t - h), p1 = PointAt(t), p2 = PointAt(t + h);
            Vector3d d1 = (p2 - p0) / (2 * h);
            Vector3d d2 = ((p2 - p1) - (p1 - p0)) / (h * h);
            double l2 = d1 * d1;
            if (l2 <= RhinoMath.ZeroTolerance)
                return Vector3d.Zero;
            return Vector3d.CrossProduct(Vector3d.CrossProduct(d1, d2), d1) / (l2 * l2);
        }

        // X along the tangent, Y toward the centre of curvature.
        public bool FrameAt(double t, out Plane plane)
        {
            Vector3d x = TangentAt(t), y = CurvatureAt(t);
            if (!y.Unitize())
                y.PerpendicularTo(x);
            plane = new Plane(PointAt(t), x, y);
            return plane.IsValid;
        }

        // Z along the tangent, the X and Y axes carried from the start with minimal rotation
        // (double reflection along the fine polyline); at the start X points to the centre of curvature.
        public bool PerpendicularFrameAt(double t, out Plane plane)
        {
            Interval d = Domain;
            Vector3d tan = TangentAt(d.T0);
            Vector3d r = CurvatureAt(d.T0);
            if (!r.Unitize())
                r = Vector3d.CrossProduct(Vector3d.ZAxis, tan);
            if (!r.Unitize())
                r.PerpendicularTo(tan);
            Sampled s = Sample;
            Point3d x0 = s.P[0];
            for (int i = 1; i < s.T.Length && s.T[i - 1] < t; i++)
            {
                double ti = Math.Min(s.T[i], t);
                Point3d x1 = PointAt(ti);
                Vector3d t1 = TangentAt(ti);
                Vector3d v1 = x1 - x0;
                double c1 = v1 * v1;
                if (c1 > 1e-20)
                {
                    Vector3d rl = r - v1 * (2 / c1 * (v1 * r));
                    Vector3d tl = tan - v1 * (2 / c1 * (v1 * tan));
                    Vector3d v2 = t1 - tl;
                    double c2 = v2 * v2;
                    r = c2 > 1e-20 ? rl - v2 * (2 / c2 * (v2 * rl)) : rl;
                }
                tan = t1;
                x0 = x1;
            }
            r = r - tan * (r * tan);
            r.Unitize();
            plane = new Plane(PointAt(t), r, Vector3d.CrossProduct(tan, r));
            return plane.IsValid;
        }

        public virtual bool LengthParameter(double segmentLength, out double t)
        {
            Sampled s = Sample;
            double total = s.S[s.S.Length - 1];
            t = Domain.T0;
            if (segmentLength < -RhinoMath.ZeroTolerance || segmentLength > total * (1 + 1e-9) + RhinoMath.ZeroTolerance)
                return false;
            int i = Array.BinarySearch(s.S, segmentLength);
            if (i >= 0)
            {
                t = s.T[i];
                return true;
            }
            i = Math.Min(~i, s.S.Length - 1);
            if (i == 0)
                return true;
            // Within the sample's segment, the length fraction is found on a finer division of it.
            const int fine = 16;
            double a = s.T[i - 1], b = s.T[i];
            var sub = new double[fine + 1];
            Point3d prev = s.P[i - 1];
            for (int k = 1; k <= fine; k++)
            {
                Point3d p = PointAt(a + (b - a) * k / fine);
                sub[k] = sub[k - 1] + prev.DistanceTo(p);
                prev = p;
            }
            double target = (segmentLength - s.S[i - 1]) / (s.S[i] - s.S[i - 1]) * sub[fine];
            int j = 1;
            while (j < fine && sub[j] < target)
                j++;
            double f = sub[j] > sub[j - 1] ? (target - sub[j - 1]) / (sub[j] - sub[j - 1]) : 0;
            t = a + (b - a) * (j - 1 + f) / fine;
            return true;
        }

        public Point3d PointAtNormalizedLength(double length)
        {
            LengthParameter(Math.Max(0, Math.Min(1, length)) * GetLength(), out double t);
            return PointAt(t);
        }

        // Parameters at equal lengths; a closed curve does not repeat its start at the end.
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1 || !IsValid)
                return null;
            double length = GetLength();
            int first = includeEnds ? 0 : 1;
            int last = includeEnds && !IsClosed ? segmentCount : segmentCount - 1;
            var result = new List<double>();
            for (int k = first; k <= last; k++)
            {
                LengthParameter(length * k / segmentCount, out double t);
                result.Add(t);
            }
            return result.ToArray();
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            double[] t = DivideByCount(segmentCount, includeEnds);
            points = t?.Select(PointAt).ToArray();
            return t;
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            Sampled s = Sample;
            t = s.T[0];
            double best = double.MaxValue;
            int seg = 0;
            for (int i = 1; i < s.P.Length; i++)
            {
                Vector3d v = s.P[i] - s.P[i - 1];
                double l2 = v * v;
                double f = l2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((testPoint - s.P[i - 1]) * v) / l2));
                double dist = testPoint.DistanceTo(s.P[i - 1] + v * f);
                if (dist < best)
                {
                    best = dist;
                    seg = i;
                    t = s.T[i - 1] + f * (s.T[i] - s.T[i - 1]);
                }
            }
            if (seg == 0)
                return false;
            // Refine on the exact curve within the segment's parameters.
            double a = s.T[seg - 1], b = s.T[seg];
            for (int k = 0; k < 60 && b - a > 1e-14 * Math.Max(1, Math.Abs(b)); k++)
            {
                double m1 = a + (b - a) / 3, m2 = b - (b - a) / 3;
                if (testPoint.DistanceTo(PointAt(m1)) <= testPoint.DistanceTo(PointAt(m2)))
                    b = m2;
                else
                    a = m1;
            }
            double refined = 0.5 * (a + b);
            if (testPoint.DistanceTo(PointAt(refined)) <= best)
                t = refined;
            return true;
        }

        // The box of the curve in the plane's coordinates.
        public BoundingBox GetBoundingBox(Plane plane) => new BoundingBox(SamplePoints.Select(p =>
        {
            plane.ClosestParameter(p, out double u, out double v);
            return new Point3d(u, v, plane.DistanceTo(p));
        }));

        /// <summary>
        /// accurate is ignored here; both values box the fine polyline's points.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(SamplePoints);

        public bool IsLinear(double tolerance)
        {
            Point3d a = PointAtStart, b = PointAtEnd;
            Vector3d v = b - a;
            double l2 = v * v;
            if (l2 <= RhinoMath.ZeroTolerance)
                return false;
            return SamplePoints.All(p => (p - (a + v * (((p - a) * v) / l2))).Length <= tolerance);
        }

        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);

        public bool IsInPlane(Plane testPlane, double tolerance) => SamplePoints.All(p => Math.Abs(testPlane.DistanceTo(p)) <= tolerance);

        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);

        // A straight curve lies in a plane through its start as Rhino's ON_Line::InPlane picks it: parallel to World XY
        // when its rise in Z is within tolerance (else YZ for X, ZX for Y), otherwise along it and a perpendicular.
        // Any other curve has a single plane, whose normal's largest component is positive.
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            if (IsLinear(tolerance))
            {
                Point3d a = PointAtStart;
                Vector3d v = PointAtEnd - a, y = Vector3d.Zero;
                bool tinyX = Math.Abs(v.X) <= tolerance, tinyY = Math.Abs(v.Y) <= tolerance, tinyZ = Math.Abs(v.Z) <= tolerance;
                if (tinyX && tinyY && tinyZ)
                    tinyX = tinyY = tinyZ = false;
                y.PerpendicularTo(v);
                plane = tinyZ ? new Plane(a, Vector3d.XAxis, Vector3d.YAxis) : tinyX ? new Plane(a, Vector3d.YAxis, Vector3d.ZAxis)
                    : tinyY ? new Plane(a, Vector3d.ZAxis, Vector3d.XAxis) : new Plane(a, v, y);
                return true;
            }
            plane = Plane.Unset;
            Point3d[] pts = SamplePoints;
            Point3d p0 = pts[0];
            Point3d p1 = pts.OrderByDescending(p => p.DistanceTo(p0)).First();
            Vector3d axis = p1 - p0;
            if (!axis.Unitize())
                return false;
            Point3d p2 = pts.OrderByDescending(p => Vector3d.CrossProduct(p - p0, axis).Length).First();
            Vector3d normal = Vector3d.CrossProduct(axis, p2 - p0);
            if (normal.Length <= tolerance || !normal.Unitize())
                return false;
            double big = new[] { normal.X, normal.Y, normal.Z }.OrderByDescending(Math.Abs).First();
            if (big < 0)
                normal = -normal;
            var candidate = new Plane(p0, normal);
            if (pts.Any(p => Math.Abs(candidate.DistanceTo(p)) > tolerance))
                return false;
            plane = candidate;
            return true;
        }

        // For a closed curve, seen in the plane: within tolerance of it is Coincident; inside or outside is decided on
        // Clipper's grid two places finer than the tolerance.
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed)
                return PointContainment.Unset;
            PathD path = Sample.ProjectedTo(plane, true);
            plane.ClosestParameter(testPoint, out double u, out double v);
            var p = new PointD(u, v);
            for (int i = 0; i < path.Count; i++)
            {
                PointD a = path[i], b = path[(i + 1) % path.Count];
                double dx = b.x - a.x, dy = b.y - a.y, l2 = dx * dx + dy * dy;
                double f = l2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((p.x - a.x) * dx + (p.y - a.y) * dy) / l2));
                if (Math.Sqrt(Math.Pow(a.x + f * dx - p.x, 2) + Math.Pow(a.y + f * dy - p.y, 2)) <= tolerance)
                    return PointContainment.Coincident;
            }
            return Clipper.PointInPolygon(p, path, Planar.Precision(tolerance)) == PointInPolygonResult.IsOutside ? PointContainment.Outside : PointContainment.Inside;
        }

        public CurveOrientation ClosedCurveOrientation(Plane upPlane)
        {
            if (!IsClosed)
                return CurveOrientation.Undefined;
            double area = Planar.SignedArea(Planar.ToPath(this, upPlane));
            return area > 0 ? CurveOrientation.CounterClockwise : area < 0 ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
        }

        // A closed planar curve, not a polyline, whose points all lie within tolerance of one circle.
        public virtual bool TryGetCircle(out Circle circle, double tolerance)
        {
            circle = default;
            if (!IsClosed || TryGetPolyline(out _) || !TryGetPlane(out Plane plane, tolerance))
                return false;
            Point3d[] pts = SamplePoints;
            int n = pts.Length - 1;
            if (n < 3 || !Planar.Circumcenter(plane, pts[0], pts[n / 3], pts[2 * n / 3], out Point3d center))
                return false;
            double radius = center.DistanceTo(pts[0]);
            if (pts.Any(p => Math.Abs(p.DistanceTo(center) - radius) > tolerance))
                return false;
            plane.Origin = center;
            circle = new Circle(plane, radius);
            return true;
        }

        // A cubic (or the given degree) through pointCount points at equal lengths along the curve.
        public NurbsCurve Rebuild(int pointCount, int degree, bool preserveTangents)
        {
            // preserveTangents is ignored, and the result passes through pointCount points.
            // Rhino's Rebuild instead gives a curve with pointCount control points that only
            // approximates the original.
            Point3d[] points;
            if (pointCount < 2 || DivideByCount(pointCount - 1, true, out points) == null)
                return null;
            return NurbsCurve.Interpolate(IsClosed ? points.Append(points[0]).ToList() : points.ToList(), degree, CurveKnotStyle.Chord);
        }

        // A curve's pieces between its corners: a polyline's segments, a polycurve's segments, else the whole curve.
        public Curve[] DuplicateSegments()
        {
            if (this is PolyCurve poly)
                return poly.Segments().SelectMany(s => s.DuplicateSegments()).ToArray();
            if (TryGetPolyline(out Polyline pl))
                return Enumerable.Range(1, pl.Count - 1).Where(i => pl[i - 1] != pl[i]).Select(i => (Curve)new LineCurve(pl[i - 1], pl[i])).ToArray();
            return new[] { DuplicateCurve() };
        }

        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            Curve c = curve.DuplicateCurve();
            return c.Transform(Geometry.Transform.PlanarProjection(plane)) ? c : null;
        }

        // The curve's fine polyline carried along the direction onto the Brep's faces; each unbroken run of hits is
        // one polyline.
        public static Curve[] ProjectToBrep(Curve curve, Brep brep, Vector3d direction, double tolerance)
        {
            // tolerance is ignored in this stub, and each result is a polyline through the hits;
            // Rhino's ProjectToBrep fits its projected curves to within tolerance.
            var runs = new List<List<Point3d>> { new List<Point3d>() };
            var triangles = brep.Triangles.ToList();
            foreach (Point3d p in curve.SamplePoints)
            {
                Point3d? hit = Triangulation.Ray(triangles, p, direction);
                if (hit.HasValue)
                    runs[runs.Count - 1].Add(hit.Value);
                else if (runs[runs.Count - 1].Count > 0)
                    runs.Add(new List<Point3d>());
            }
            return runs.Where(r => r.Count > 1).Select(r => (Curve)new PolylineCurve(r)).ToArray();
        }

        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            // All four arguments are ignored in this stub, which always returns the fine polyline;
            // Rhino's ToPolyline places vertices by these tolerances and length limits.
            return new PolylineCurve(SamplePoints);
        }

        // Drops vertices that lie on a straight run; null where there is nothing to simplify.
        public virtual Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians) => null;

        // Over the seam when t0 > t1 on a closed curve; null, as in Rhino, when an end is NaN or the piece is empty.
        public Curve Trim(double t0, double t1)
        {
            Interval d = Domain;
            if (double.IsNaN(t0) || double.IsNaN(t1))
                return null;
            if (t0 > t1)
            {
                if (!IsClosed)
                    return null;
                Curve moved = DuplicateCurve();
                if (!moved.ChangeSeam(t0))
                    return null;
                return moved.Trim(t0, t1 + d.Length);
            }
            t0 = Math.Max(t0, d.T0);
            t1 = Math.Min(t1, d.T1);
            if (t1 - t0 <= RhinoMath.ZeroTolerance)
                return null;
            return TrimCore(t0, t1);
        }

        // Pieces between the parameters inside the domain; on a closed curve the last piece runs over the
        // seam to the first parameter. Null when no parameter is inside.
        public Curve[] Split(IEnumerable<double> t)
        {
            Interval d = Domain;
            var at = t.Where(x => x > d.T0 + RhinoMath.ZeroTolerance && x < d.T1 - RhinoMath.ZeroTolerance).Distinct().OrderBy(x => x).ToList();
            if (at.Count == 0)
                return null;
            if (!IsClosed)
            {
                at.Insert(0, d.T0);
                at.Add(d.T1);
            }
            else if (at.Count == 1)
            {
                Curve whole = DuplicateCurve();
                whole.ChangeClosedCurveSeam(at[0]);
                return new[] { whole };
            }
            else
            {
                at.Add(at[0]);
            }
            var pieces = new List<Curve>();
            for (int i = 1; i < at.Count; i++)
            {
                Curve piece = Trim(at[i - 1], at[i]);
                if (piece != null)
                    pieces.Add(piece);
            }
            return pieces.ToArray();
        }

        // The closed curve starts at t; its domain becomes [t, t + length of the old domain].
        public bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed)
                return false;
            Interval d = Domain;
            if (Math.Abs(t - d.T0) <= RhinoMath.ZeroTolerance || Math.Abs(t - d.T1) <= RhinoMath.ZeroTolerance)
                return true;
            bool ok = ChangeSeam(t);
            Changed();
            return ok;
        }

        // Moves the end onto the start when they are within tolerance (any gap when tolerance is 0).
        public bool MakeClosed(double tolerance)
        {
            if (IsClosed)
                return true;
            if (tolerance > 0 && PointAtStart.DistanceTo(PointAtEnd) > tolerance)
                return false;
            bool ok = MoveEnd(PointAtStart);
            Changed();
            return ok && IsClosed;
        }

        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            // cornerStyle is ignored in this stub; Rhino's Offset shapes the corners by it.
            return Planar.Offset(this, plane, distance, tolerance);
        }

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);

        // Chains open curves end to start, the lowest index first where several fit; unless direction is kept, a
        // curve may be turned to fit. Closed curves are left as they are. Ends are found through a grid of
        // tolerance-sized cells.
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            var pool = inputCurves.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList();
            bool[] closed = pool.Select(c => c.IsClosed).ToArray();
            double cell = Math.Max(joinTolerance, 1e-9);
            (long, long, long) Cell(Point3d p) => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell), (long)Math.Floor(p.Z / cell));
            var starts = pool.Select(c => c.PointAtStart).ToArray();
            var ends = pool.Select(c => c.PointAtEnd).ToArray();
            var grid = new Dictionary<(long, long, long), List<int>>();
            for (int i = 0; i < pool.Count; i++)
                foreach (Point3d p in new[] { starts[i], ends[i] })
                {
                    if (!grid.TryGetValue(Cell(p), out var list))
                        grid[Cell(p)] = list = new List<int>();
                    list.Add(i);
                }
            var used = new bool[pool.Count];
            // The unused curve with an end near p: its start (or, turned, its end) when wantStart.
            int Find(Point3d p, bool wantStart, out bool turn)
            {
                var (x, y, z) = Cell(p);
                int best = -1;
                turn = false;
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                            if (grid.TryGetValue((x + dx, y + dy, z + dz), out var list))
                                foreach (int i in list)
                                {
                                    if (used[i] || closed[i] || (best >= 0 && i > best))
                                        continue;
                                    bool direct = (wantStart ? starts[i] : ends[i]).DistanceTo(p) <= joinTolerance;
                                    bool turned = !preserveDirection && (wantStart ? ends[i] : starts[i]).DistanceTo(p) <= joinTolerance;
                                    if (direct || turned)
                                    {
                                        best = i;
                                        turn = !direct;
                                    }
                                }
                return best;
            }
            var result = new List<Curve>();
            for (int s = 0; s < pool.Count; s++)
            {
                if (used[s])
                    continue;
                used[s] = true;
                var chain = new List<Curve> { pool[s] };
                Point3d head = starts[s], tail = ends[s];
                while (!closed[s] && !(chain.Count > 1 && head.DistanceTo(tail) <= joinTolerance))
                {
                    int next = Find(tail, true, out bool turn);
                    if (next >= 0)
                    {
                        used[next] = true;
                        if (turn)
                            pool[next].Reverse();
                        chain.Add(pool[next]);
                        tail = turn ? starts[next] : ends[next];
                        continue;
                    }
                    int previous = Find(head, false, out turn);
                    if (previous < 0)
                        break;
                    used[previous] = true;
                    if (turn)
                        pool[previous].Reverse();
                    chain.Insert(0, pool[previous]);
                    head = turn ? ends[previous] : starts[previous];
                }
                if (chain.Count == 1)
                {
                    result.Add(chain[0]);
                    continue;
                }
                var joined = new PolyCurve();
                foreach (Curve c in chain)
                    joined.Append(c);
                result.Add(joined);
            }
            return result.ToArray();
        }

        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) =>
            CreateInterpolatedCurve(points, degree, CurveKnotStyle.Uniform);

        public static Curve CreateControlPointCurve(IEnumerable<Point3d> points, int degree) =>
            NurbsCurve.FromControlPoints(points.ToList(), degree);

        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots)
        {
            return NurbsCurve.Interpolate(points.ToList(), degree, knots);
        }

        public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance)
        {
            return Planar.Difference(curveA, curveB, tolerance);
        }

        public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance)
        {
            return Planar.Difference(curveA, subtractors, tolerance);
        }

        public static CurveBooleanRegions CreateBooleanRegions(IEnumerable<Curve> curves, Plane plane, bool combineRegions, double tolerance)
        {
            return Planar.Regions(curves.ToList(), plane, combineRegions, tolerance);
        }
    }
}

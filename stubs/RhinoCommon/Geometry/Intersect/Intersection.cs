// Stand-in for Rhino's Rhino.Geometry.Intersect: plane sections of Breps and meshes through their triangles,
// and curve-curve intersections found on the curves' fine polylines, crossings then settled on the exact curves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public bool IsPoint => !IsOverlap;
        public bool IsOverlap { get; internal set; }
        public Point3d PointA { get; internal set; }
        public Point3d PointB { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
        public Interval OverlapA { get; internal set; }
        public Interval OverlapB { get; internal set; }
    }

    public class CurveIntersections
    {
        private readonly List<IntersectionEvent> events;

        internal CurveIntersections(List<IntersectionEvent> events)
        {
            this.events = events;
        }

        public int Count => events.Count;

        public IntersectionEvent this[int index] => events[index];
    }

    public static class Intersection
    {
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionPoints = new Point3d[0];
            intersectionCurves = Triangulation.Section(brep.Triangles, plane, tolerance).Select(p => (Curve)new PolylineCurve(p)).ToArray();
            return true;
        }

        // The ray parameter of the first face hit ahead of the ray's position; negative when it misses.
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            double best = -1;
            foreach (Point3d[] t in mesh.Triangles())
                if (Triangulation.LineHit(t, ray.Position, ray.Direction, out double along) && along >= 0 && (best < 0 || along < best))
                    best = along;
            return best;
        }

        public static Polyline[] MeshPlane(Mesh mesh, Plane plane)
        {
            return Triangulation.Section(mesh.Triangles(), plane, RhinoMath.ZeroTolerance).ToArray();
        }

        // Crossings and overlaps of the two fine polylines, ordered along curve A; parameters are the curves' own, a
        // crossing's refined on the exact curves.
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var sa = curveA.Sample;
            var sb = curveB.Sample;
            var found = new List<IntersectionEvent>();
            int[] order = sb.SegmentsByMinX(out double widest);
            double[] minX = order.Select(j => Math.Min(sb.P[j - 1].X, sb.P[j].X)).ToArray();
            for (int i = 1; i < sa.P.Length; i++)
            {
                Point3d a0 = sa.P[i - 1], a1 = sa.P[i];
                // Only B's segments that start (in X) within reach of this one can meet it.
                int first = LowerBound(minX, Math.Min(a0.X, a1.X) - widest - tolerance);
                for (int k = first; k < order.Length && minX[k] <= Math.Max(a0.X, a1.X) + tolerance; k++)
                {
                    int j = order[k];
                    Point3d b0 = sb.P[j - 1], b1 = sb.P[j];
                    if (Math.Max(a0.X, a1.X) + tolerance < Math.Min(b0.X, b1.X) || Math.Max(b0.X, b1.X) + tolerance < Math.Min(a0.X, a1.X) ||
                        Math.Max(a0.Y, a1.Y) + tolerance < Math.Min(b0.Y, b1.Y) || Math.Max(b0.Y, b1.Y) + tolerance < Math.Min(a0.Y, a1.Y) ||
                        Math.Max(a0.Z, a1.Z) + tolerance < Math.Min(b0.Z, b1.Z) || Math.Max(b0.Z, b1.Z) + tolerance < Math.Min(a0.Z, a1.Z))
                        continue;
                    double ParamA(double f) => sa.T[i - 1] + f * (sa.T[i] - sa.T[i - 1]);
                    double ParamB(double f) => sb.T[j - 1] + f * (sb.T[j] - sb.T[j - 1]);
                    Vector3d u = a1 - a0, v = b1 - b0;
                    // A repeated sample point is no segment: its neighbours find what it touches.
                    if (u * u == 0 || v * v == 0)
                        continue;
                    if (Vector3d.CrossProduct(u, v).Length <= 1e-12 * u.Length * v.Length)
                    {
                        // Parallel: an overlap where B's segment lies on A's within tolerance.
                        double l2 = u * u;
                        double f0 = ((b0 - a0) * u) / l2, f1 = ((b1 - a0) * u) / l2;
                        if ((a0 + u * f0).DistanceTo(b0) > tolerance)
                            continue;
                        double lo = Math.Max(0, Math.Min(f0, f1)), hi = Math.Min(1, Math.Max(f0, f1));
                        if (hi < lo || (hi - lo) * Math.Sqrt(l2) <= tolerance)
                            continue;
                        double g0 = Fraction(b0, b1, a0 + u * lo), g1 = Fraction(b0, b1, a0 + u * hi);
                        found.Add(new IntersectionEvent
                        {
                            IsOverlap = true,
                            PointA = a0 + u * lo,
                            PointB = b0 + v * g0,
                            ParameterA = ParamA(lo),
                            ParameterB = ParamB(g0),
                            OverlapA = new Interval(ParamA(lo), ParamA(hi)),
                            OverlapB = new Interval(ParamB(g0), ParamB(g1)),
                        });
                        continue;
                    }
                    Closest(a0, u, b0, v, out double s, out double t);
                    Point3d pa = a0 + u * s, pb = b0 + v * t;
                    if (pa.DistanceTo(pb) <= tolerance)
                        found.Add(new IntersectionEvent { PointA = pa, PointB = pb, ParameterA = ParamA(s), ParameterB = ParamB(t) });
                }
            }
            List<IntersectionEvent> events = Merge(found, curveA, curveB, tolerance);
            foreach (IntersectionEvent e in events.Where(e => e.IsPoint))
                Refine(curveA, curveB, e);
            return new CurveIntersections(events);
        }

        // With the line taken as infinite (reaching past the curve both ways).
        public static CurveIntersections CurveLine(Curve curve, Line line, double tolerance, double overlapTolerance)
        {
            double reach = curve.GetBoundingBox(true).Diagonal.Length + line.From.DistanceTo(curve.GetBoundingBox(true).Center);
            Vector3d d = line.Direction;
            d.Unitize();
            return CurveCurve(curve, new LineCurve(line.From - d * reach, line.To + d * reach), tolerance, overlapTolerance);
        }

        // Closest points as fractions along each line (clamped to the segments when finite); true when they are
        // within tolerance (or found at all when tolerance is 0 or less).
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
        {
            Vector3d u = lineA.Direction, v = lineB.Direction, w = lineA.From - lineB.From;
            double uu = u * u, uv = u * v, vv = v * v, uw = u * w, vw = v * w, den = uu * vv - uv * uv;
            a = b = 0;
            if (den <= 1e-14 * uu * vv)
                return false;
            a = (uv * vw - vv * uw) / den;
            b = (uu * vw - uv * uw) / den;
            if (finiteSegments)
            {
                a = Math.Max(0, Math.Min(1, a));
                b = Math.Max(0, Math.Min(1, b));
            }
            return tolerance <= 0 || lineA.PointAt(a).DistanceTo(lineB.PointAt(b)) <= tolerance;
        }

        private static int LowerBound(double[] sorted, double value)
        {
            int lo = 0, hi = sorted.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (sorted[mid] < value)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            return lo;
        }

        private static double Fraction(Point3d from, Point3d to, Point3d p)
        {
            Vector3d v = to - from;
            return Math.Max(0, Math.Min(1, ((p - from) * v) / (v * v)));
        }

        // Closest points of two segments, as fractions along each.
        private static void Closest(Point3d a, Vector3d u, Point3d b, Vector3d v, out double s, out double t)
        {
            Vector3d w = a - b;
            double uu = u * u, uv = u * v, vv = v * v, uw = u * w, vw = v * w, d = uu * vv - uv * uv;
            s = d > 0 ? Math.Max(0, Math.Min(1, (uv * vw - vv * uw) / d)) : 0;
            t = Math.Max(0, Math.Min(1, (uv * s + vw) / vv));
            s = Math.Max(0, Math.Min(1, (uv * t - uw) / uu));
        }

        // A crossing of the polylines moved onto both exact curves: Gauss-Newton steps on |A(s) - B(t)|, within the
        // domains, taken while they bring the two points closer.
        private static void Refine(Curve a, Curve b, IntersectionEvent e)
        {
            double s = e.ParameterA, t = e.ParameterB;
            Point3d pa = a.PointAt(s), pb = b.PointAt(t);
            for (int k = 0; k < 10 && pa.DistanceTo(pb) > 0; k++)
            {
                Vector3d da = Derivative(a, s), db = Derivative(b, t), f = pa - pb;
                double aa = da * da, ab = da * db, bb = db * db, det = aa * bb - ab * ab, fa = da * f, fb = db * f;
                if (det <= 1e-12 * aa * bb)
                    break;
                double s1 = Clamp(a.Domain, s + (ab * fb - bb * fa) / det), t1 = Clamp(b.Domain, t + (aa * fb - ab * fa) / det);
                Point3d qa = a.PointAt(s1), qb = b.PointAt(t1);
                if (!(qa.DistanceTo(qb) < pa.DistanceTo(pb)))
                    break;
                (s, t, pa, pb) = (s1, t1, qa, qb);
            }
            (e.ParameterA, e.ParameterB, e.PointA, e.PointB) = (s, t, pa, pb);
        }

        // dC/dt by a forward difference (backward at the end of the domain).
        private static Vector3d Derivative(Curve c, double t)
        {
            Interval d = c.Domain;
            double h = 1e-7 * d.Length;
            return t + h <= d.Max ? (c.PointAt(t + h) - c.PointAt(t)) / h : (c.PointAt(t) - c.PointAt(t - h)) / h;
        }

        private static double Clamp(Interval d, double t) => Math.Max(d.Min, Math.Min(d.Max, t));

        // Ordered along A; a crossing found twice (at a shared vertex) or inside an overlap is kept once,
        // and overlaps that touch become one. Points along one stretch where A stays within tolerance of B
        // (a tangent touch) are one event, at the closest of them.
        private static List<IntersectionEvent> Merge(List<IntersectionEvent> found, Curve curveA, Curve curveB, double tolerance)
        {
            var result = new List<IntersectionEvent>();
            foreach (IntersectionEvent e in found.OrderBy(e => e.ParameterA).ThenBy(e => e.IsOverlap ? 0 : 1))
            {
                IntersectionEvent last = result.LastOrDefault();
                bool closedWrap = curveA.IsClosed && result.Count > 0 && !e.IsOverlap && !result[0].IsOverlap && result[0].PointA.DistanceTo(e.PointA) <= tolerance;
                if (closedWrap)
                    continue;
                if (last == null)
                {
                    result.Add(e);
                    continue;
                }
                Point3d lastEnd = last.IsOverlap ? curveA.PointAt(last.OverlapA.T1) : last.PointA;
                if (lastEnd.DistanceTo(e.PointA) > tolerance && !(e.IsPoint && last.IsPoint && Touch(curveA, curveB, last.ParameterA, e.ParameterA, tolerance)))
                {
                    result.Add(e);
                    continue;
                }
                if (e.IsOverlap && last.IsOverlap)
                {
                    last.OverlapA = new Interval(last.OverlapA.T0, Math.Max(last.OverlapA.T1, e.OverlapA.T1));
                    last.OverlapB = new Interval(Math.Min(last.OverlapB.Min, e.OverlapB.Min), Math.Max(last.OverlapB.Max, e.OverlapB.Max));
                }
                else if (e.IsOverlap || (e.IsPoint && last.IsPoint && Closer(e, last)))
                {
                    result[result.Count - 1] = e;
                }
            }
            // On a closed A, a touch that runs over the seam.
            IntersectionEvent first = result.FirstOrDefault(), end = result.LastOrDefault();
            if (curveA.IsClosed && result.Count > 1 && first.IsPoint && end.IsPoint && Touch(curveA, curveB, end.ParameterA, first.ParameterA + curveA.Domain.Length, tolerance))
            {
                if (Closer(end, first))
                    result[0] = end;
                result.RemoveAt(result.Count - 1);
            }
            return result;
        }

        private static bool Closer(IntersectionEvent a, IntersectionEvent b) => a.PointA.DistanceTo(a.PointB) < b.PointA.DistanceTo(b.PointB);

        // Whether A halfway between the two parameters (taken round the seam of a closed A) lies within tolerance of B.
        private static bool Touch(Curve curveA, Curve curveB, double t0, double t1, double tolerance)
        {
            double t = (t0 + t1) / 2;
            Point3d middle = curveA.PointAt(t > curveA.Domain.T1 ? t - curveA.Domain.Length : t);
            return curveB.ClosestPoint(middle, out t) && middle.DistanceTo(curveB.PointAt(t)) <= tolerance;
        }
    }
}

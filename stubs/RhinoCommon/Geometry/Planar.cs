// Part of the RhinoCommon stand-in: planar curve work in a plane's coordinates. Booleans, regions and
// closed offsets go to Clipper2 on the curves' fine polylines; open offsets are mitred here.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    internal static class Planar
    {
        // A copy: callers may change it.
        public static PathD ToPath(Curve curve, Plane plane) => new PathD(curve.Sample.ProjectedTo(plane, curve.IsClosed));

        public static PolylineCurve ToCurve(PathD path, Plane plane, bool closed)
        {
            var pts = path.Select(p => plane.PointAt(p.x, p.y)).ToList();
            if (closed)
                pts.Add(pts[0]);
            // Every result is a polyline through the curve's sampled points, whereas Rhino keeps
            // smooth inputs, such as arcs, as smooth curves.
            return new PolylineCurve(pts);
        }

        public static double SignedArea(PathD path) => Clipper.Area(path);

        public static bool Circumcenter(Plane plane, Point3d a, Point3d b, Point3d c, out Point3d center)
        {
            plane.ClosestParameter(a, out double ax, out double ay);
            plane.ClosestParameter(b, out double bx, out double by);
            plane.ClosestParameter(c, out double cx, out double cy);
            double d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            center = Point3d.Unset;
            if (Math.Abs(d) <= RhinoMath.ZeroTolerance)
                return false;
            double a2 = ax * ax + ay * ay, b2 = bx * bx + by * by, c2 = cx * cx + cy * cy;
            center = plane.PointAt((a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / d, (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / d);
            return true;
        }

        // Decimal places for Clipper: two finer than the tolerance.
        internal static int Precision(double tolerance) =>
            Math.Max(0, Math.Min(8, (int)Math.Ceiling(-Math.Log10(Math.Max(tolerance, 1e-8))) + 2));

        // A positive distance goes to the right of the curve seen from the plane's normal (tangent x normal).
        public static Curve[] Offset(Curve curve, Plane plane, double distance, double tolerance)
        {
            // In the plane parallel to the given one through the curve.
            plane.Origin = curve.PointAtStart;
            PathD path = ToPath(curve, plane);
            if (path.Count < 2)
                return new Curve[0];
            if (curve.IsClosed)
            {
                double area = SignedArea(path);
                if (area < 0)
                    path.Reverse();
                double delta = area < 0 ? -distance : distance;
                // Corners are always mitred, as with Rhino's sharp corner style; no other corner
                // style is offered here.
                PathsD result = Clipper.InflatePaths(new PathsD { path }, delta, JoinType.Miter, EndType.Polygon, 1000, Precision(tolerance));
                return result.Where(p => p.Count > 2).Select(p => (Curve)ToCurve(p, plane, true)).ToArray();
            }
            var clean = new PathD { path[0] };
            foreach (PointD p in path.Skip(1))
                if (Math.Abs(p.x - clean[clean.Count - 1].x) + Math.Abs(p.y - clean[clean.Count - 1].y) > 1e-12)
                    clean.Add(p);
            if (clean.Count < 2)
                return new Curve[0];
            var normals = new List<PointD>();
            for (int i = 1; i < clean.Count; i++)
            {
                double dx = clean[i].x - clean[i - 1].x, dy = clean[i].y - clean[i - 1].y, l = Math.Sqrt(dx * dx + dy * dy);
                normals.Add(new PointD(dy / l, -dx / l));
            }
            var offset = new PathD();
            for (int i = 0; i < clean.Count; i++)
            {
                PointD n0 = normals[Math.Max(0, i - 1)], n1 = normals[Math.Min(normals.Count - 1, i)];
                double k = distance / (1 + n0.x * n1.x + n0.y * n1.y);
                offset.Add(new PointD(clean[i].x + (n0.x + n1.x) * k, clean[i].y + (n0.y + n1.y) * k));
            }
            return new Curve[] { ToCurve(offset, plane, false) };
        }

        private static PathsD Paths(IEnumerable<Curve> curves, Plane plane) =>
            new PathsD(curves.Where(c => c != null && c.IsClosed).Select(c => ToPath(c, plane)));

        private static PolyTreeD Boolean(ClipType type, PathsD subject, PathsD clip, double tolerance)
        {
            var clipper = new ClipperD(Precision(tolerance));
            clipper.AddSubject(subject);
            if (clip != null)
                clipper.AddClip(clip);
            var tree = new PolyTreeD();
            clipper.Execute(type, FillRule.NonZero, tree);
            return tree;
        }

        // Each outer boundary with the holes right inside it.
        private static List<List<PathD>> Areas(PolyPathD node)
        {
            var areas = new List<List<PathD>>();
            for (int i = 0; i < node.Count; i++)
            {
                PolyPathD outer = node[i];
                var area = new List<PathD> { outer.Polygon };
                for (int j = 0; j < outer.Count; j++)
                {
                    area.Add(outer[j].Polygon);
                    areas.AddRange(Areas(outer[j]));
                }
                areas.Add(area);
            }
            return areas;
        }

        public static Curve[] Difference(Curve a, Curve b, double tolerance) =>
            b == null || !b.IsClosed ? new Curve[0] : Difference(a, new[] { b }, tolerance);

        // The first curve's area less all the others' (open ones take no part).
        public static Curve[] Difference(Curve a, IEnumerable<Curve> b, double tolerance)
        {
            if (a == null || !a.IsClosed || !a.TryGetPlane(out Plane plane, tolerance))
                return new Curve[0];
            PolyTreeD tree = Boolean(ClipType.Difference, Paths(new[] { a }, plane), Paths(b, plane), tolerance);
            return Areas(tree).SelectMany(area => area).Where(p => !Thin(p, tolerance)).Select(p => (Curve)ToCurve(p, plane, true)).ToArray();
        }

        // A polygon that holds no disc as wide as the tolerance: shrunk by half of it, nothing is left.
        private static bool Thin(PathD path, double tolerance) =>
            Clipper.InflatePaths(new PathsD { path }, -tolerance / 2, JoinType.Miter, EndType.Polygon, 2, Precision(tolerance)).Count == 0;

        // Without combining, every cell of the closed curves' overlay; combined, the outline of their union. Open
        // curves take no part (Rhino's split the regions).
        public static CurveBooleanRegions Regions(List<Curve> curves, Plane plane, bool combineRegions, double tolerance)
        {
            var areas = new List<List<PathD>>();
            var closed = curves.Where(c => c != null && c.IsClosed).ToList();
            if (combineRegions)
            {
                areas = Areas(Boolean(ClipType.Union, Paths(closed, plane), null, tolerance));
            }
            else
            {
                var cells = new List<PathsD>();
                var covered = new PathsD();
                foreach (Curve c in closed)
                {
                    PathsD shape = Paths(new[] { c }, plane);
                    var next = new List<PathsD>();
                    foreach (PathsD cell in cells)
                    {
                        next.Add(Flatten(Boolean(ClipType.Intersection, cell, shape, tolerance)));
                        next.Add(Flatten(Boolean(ClipType.Difference, cell, shape, tolerance)));
                    }
                    next.Add(Flatten(Boolean(ClipType.Difference, shape, covered, tolerance)));
                    covered = Flatten(Boolean(ClipType.Union, covered, shape, tolerance));
                    cells = next.Where(p => p.Count > 0).ToList();
                }
                foreach (PathsD cell in cells)
                    areas.AddRange(Areas(Boolean(ClipType.Union, cell, null, tolerance)));
            }
            double min = tolerance * tolerance;
            var regions = areas.Where(a => Math.Abs(SignedArea(a[0])) > min)
                .Select(a => a.Select(p => (Curve)ToCurve(p, plane, true)).ToArray()).ToList();
            return new CurveBooleanRegions(regions);
        }

        private static PathsD Flatten(PolyTreeD tree) => Clipper.PolyTreeToPathsD(tree);
    }
}

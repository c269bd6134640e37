/*
 * Fills closed planar boundary curves with a tiling of cubic Bezier quarter-arcs and outputs only
 * the arc pieces that lie inside the region. SolveInstance reads the inputs and hands them to
 * Execute. Execute gathers and closes the boundaries, maps them into world XY using the plane of
 * the first one, lays a square grid of arc pairs over their combined box, then splits, joins and
 * re-splits the arcs against the boundaries with an even-odd inside test, and finally maps the
 * survivors back to the original plane. The P6Collect and P6Add helpers turn many geometry and
 * wrapper types into closed curves.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace CncPath
{
    /// <summary>
    /// Grasshopper component with one list input of boundaries, one density number and one list
    /// output of curves.
    /// </summary>
    public class Pattern6 : GH_Component
    {
        public Pattern6()
          : base("Pattern6", "P6",
              "Generates pattern 6 inside closed planar boundaries.",
              "CNC.Path", "Pattern")
        { }

        /// <summary>
        /// Boundary is generic so that any geometry or wrapped object can be passed in; Density
        /// defaults to 0.30.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Boundary", "B", "Closed planar boundary curves that limit the generated pattern.", GH_ParamAccess.list);
            p.AddNumberParameter("Density", "D", "Pattern density from 0 to 1.", GH_ParamAccess.item, 0.30);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Generated pattern curves clipped inside the boundaries.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Returns with no output when no boundary data arrives; a missing density keeps the 0.30
        /// default.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<object> Boundary = new List<object>();
            double Density = 0.30;

            if (!DA.GetDataList(0, Boundary))
                return;

            // The GetData result is ignored on purpose, so a failed read leaves Density at its
            // default.
            DA.GetData(1, ref Density);

            var output = Execute(Boundary, Density);
            DA.SetDataList(0, output);
        }

        /// <summary>
        /// Runs the whole pipeline in a local frame where the boundaries lie in world XY, so every
        /// containment and box test can work in 2D. Each stage drops invalid or too-short curves,
        /// and every early return yields an empty list rather than null.
        /// </summary>
        private static List<Curve> Execute(List<object> Boundary, double Density)
        {
            List<Curve> result = new List<Curve>();

            List<Curve> rawBoundaryCurves = new List<Curve>();
            PatternInput.CollectPlanarBoundaries(Boundary, rawBoundaryCurves, P6DocTol());

            if (rawBoundaryCurves.Count == 0)
                return result;

            // Falls back to 0.001 when the document tolerance is zero or negative, so later
            // tolerance multiples never collapse to zero.
            double tol = P6DocTol();
            if (tol <= RhinoMath.ZeroTolerance)
                tol = 0.001;

            List<Curve> boundaryCurves = new List<Curve>();

            for (int i = 0; i < rawBoundaryCurves.Count; i++)
            {
                Curve src = rawBoundaryCurves[i];

                if (src == null || !src.IsValid)
                    continue;

                Curve crv = src.DuplicateCurve();

                if (crv == null || !crv.IsValid)
                    continue;

                // Open inputs get one attempt to close across their end gap; a failure inside
                // MakeClosed is swallowed, and the IsClosed recheck below decides whether the
                // curve is kept.
                if (!crv.IsClosed)
                {
                    try
                    {
                        crv.MakeClosed(tol);
                    }
                    catch
                    {
                    }
                }

                if (!crv.IsClosed)
                    continue;

                // Rejects degenerate loops: with tol 0.001 a boundary must be longer than 0.004.
                if (crv.GetLength() <= tol * 4.0)
                    continue;

                boundaryCurves.Add(crv);
            }

            if (boundaryCurves.Count == 0)
                return result;

            // Only the first surviving boundary sets the working plane; all the others are moved
            // with the same transform.
            Curve firstCurve = boundaryCurves[0];

            double density = P6Clamp01(Density);
            double curvature = 0.5;

            Plane basePlane;
            if (!P6TryCurvePlane(firstCurve, tol, out basePlane))
                return result;

            // toWorld lays basePlane onto world XY and fromWorld undoes it. This lets the later
            // code treat X and Y as in-plane coordinates and test containment against
            // Plane.WorldXY.
            Transform toWorld = Transform.PlaneToPlane(basePlane, Plane.WorldXY);
            Transform fromWorld = Transform.PlaneToPlane(Plane.WorldXY, basePlane);

            List<Curve> localBoundaries = new List<Curve>();

            for (int i = 0; i < boundaryCurves.Count; i++)
            {
                Curve bc = boundaryCurves[i].DuplicateCurve();

                if (bc == null || !bc.IsValid)
                    continue;

                bc.Transform(toWorld);

                if (bc == null || !bc.IsValid)
                    continue;

                if (!bc.IsClosed)
                {
                    try
                    {
                        bc.MakeClosed(tol);
                    }
                    catch
                    {
                    }
                }

                if (bc.IsClosed)
                    localBoundaries.Add(bc);
            }

            if (localBoundaries.Count == 0)
                return result;

            List<BoundaryItem> boundaryItems = new List<BoundaryItem>();

            for (int i = 0; i < localBoundaries.Count; i++)
            {
                // BoundaryItem caches each local boundary with an inflated box, so the many inside
                // tests below can reject far points cheaply.
                BoundaryItem item = new BoundaryItem(localBoundaries[i], tol);

                if (item.Box.IsValid)
                    boundaryItems.Add(item);
            }

            if (boundaryItems.Count == 0)
                return result;

            // Union of the boxes of all local boundaries, used to size and place the grid. It is
            // seeded from the first valid box because an empty box cannot be unioned with.
            BoundingBox bb = BoundingBox.Empty;

            for (int i = 0; i < localBoundaries.Count; i++)
            {
                BoundingBox b = localBoundaries[i].GetBoundingBox(true);

                if (b.IsValid)
                {
                    if (!bb.IsValid)
                        bb = b;
                    else
                        bb.Union(b);
                }
            }

            if (!bb.IsValid)
                return result;

            double width = bb.Max.X - bb.Min.X;
            double height = bb.Max.Y - bb.Min.Y;

            // A region thinner than tol in X or Y gets no pattern.
            if (width <= tol || height <= tol)
                return result;

            // Density maps linearly from 4 to 30 cells across the shorter side. For example,
            // density 0.3 gives 4 + 26 × 0.3 = 11.8, which rounds to 12.
            int divisions = (int)Math.Round(P6Lerp(4.0, 30.0, density));
            if (divisions < 2)
                divisions = 2;

            // Cell size comes from the shorter side. A 120 × 60 box at 12 divisions gives a
            // spacing of 60 / 12 = 5.
            double spacing = Math.Min(width, height) / divisions;
            if (spacing <= tol)
                return result;

            Point3d origin = bb.Min;

            // Cells needed to cover each side, plus two spare cells. For 120 × 60 at spacing 5,
            // countX = 24 + 2 = 26 and countY = 12 + 2 = 14.
            int countX = Math.Max(2, (int)Math.Ceiling(width / spacing) + 2);
            int countY = Math.Max(2, (int)Math.Ceiling(height / spacing) + 2);

            List<Curve> raw = new List<Curve>(countX * countY * 2);

            Vector3d hx = Vector3d.XAxis;
            Vector3d hy = Vector3d.YAxis;

            // Each arc spans one cell: its ends sit a full spacing from the cell centre, so the
            // arcs of neighbouring centres meet at shared points.
            double radius = spacing;
            // 0.5522847498307936 is the usual cubic Bezier handle ratio for a quarter circle.
            // Handles of this length make each arc close to a circular quarter about the cell
            // centre.
            double kappa = 0.5522847498307936 * radius;
            double handleLenMax = 1.25 * radius;

            // curvature is fixed at 0.5, so the handle lies halfway between the circular value and
            // 1.25 × radius. At radius 5 that is 2.761 and 6.25, giving 4.506. Handles longer than
            // the circular length push the arcs toward a squarer corner.
            double handleLen = P6Lerp(kappa, handleLenMax, curvature);

            // Indices run from -1 to countY and countX inclusive, one cell past each side, so arcs
            // reach the boundary edges from outside. Cells whose inflated box misses the region
            // box are skipped.
            for (int gy = -1; gy <= countY; gy++)
            {
                for (int gx = -1; gx <= countX; gx++)
                {
                    // Cell centres lie on a square lattice anchored at the region box minimum.
                    Point3d center = origin + hx * (gx * spacing) + hy * (gy * spacing);

                    BoundingBox cellBox = new BoundingBox(
                        new Point3d(center.X - radius * 1.25, center.Y - radius * 1.25, -tol),
                        new Point3d(center.X + radius * 1.25, center.Y + radius * 1.25, tol));

                    if (!P6BoxesOverlap(cellBox, bb, tol))
                        continue;

                    Point3d pR = center + hx * radius;
                    Point3d pL = center - hx * radius;
                    Point3d pU = center + hy * radius;
                    Point3d pD = center - hy * radius;

                    // A checkerboard parity picks the arc pair. Even cells join right to up and
                    // left to down; odd cells join up to left and down to right. The curves of
                    // neighbouring cells therefore alternate in orientation.
                    if (((gx + gy) & 1) == 0)
                    {
                        // Each quarter starts at one axis point with its handle along the start
                        // tangent and ends at another axis point, reached from the end handle. The
                        // result bows away from the centre.
                        Curve a = P6BezierQuarter(pR, hy, pU, hx, handleLen);
                        Curve b = P6BezierQuarter(pL, -hy, pD, -hx, handleLen);

                        if (a != null && a.IsValid) raw.Add(a);
                        if (b != null && b.IsValid) raw.Add(b);
                    }
                    else
                    {
                        Curve a = P6BezierQuarter(pU, -hx, pL, hy, handleLen);
                        Curve b = P6BezierQuarter(pD, hx, pR, -hy, handleLen);

                        if (a != null && a.IsValid) raw.Add(a);
                        if (b != null && b.IsValid) raw.Add(b);
                    }
                }
            }

            List<Curve> trimmedRaw = new List<Curve>(raw.Count);

            // First pass: each grid arc is cut at its boundary crossings, and only the spans
            // inside the region are kept.
            for (int i = 0; i < raw.Count; i++)
            {
                List<Curve> pieces = P6TrimCurveToBoundary(raw[i], boundaryItems, tol);

                if (pieces != null && pieces.Count > 0)
                    trimmedRaw.AddRange(pieces);
            }

            List<Curve> trimmed = new List<Curve>(trimmedRaw.Count);

            // Second pass runs the same split-and-test on each piece from the first pass, so every
            // kept piece has been checked against all boundaries twice.
            for (int i = 0; i < trimmedRaw.Count; i++)
            {
                Curve c = trimmedRaw[i];

                if (c == null || !c.IsValid)
                    continue;

                List<Curve> secondary = P6TrimCurveToBoundary(c, boundaryItems, tol);

                if (secondary != null && secondary.Count > 0)
                    trimmed.AddRange(secondary);
            }

            Curve[] joined = null;

            try
            {
                // Joins touching pieces into longer runs while keeping each piece's direction. If
                // the join throws or returns nothing, the unjoined pieces are used instead.
                joined = Curve.JoinCurves(trimmed, tol, true);
            }
            catch
            {
                joined = null;
            }

            List<Curve> cleaned = new List<Curve>();

            if (joined != null && joined.Length > 0)
            {
                for (int i = 0; i < joined.Length; i++)
                {
                    Curve jc = joined[i];

                    if (jc == null || !jc.IsValid)
                        continue;

                    // Joined runs are split and filtered again, so a join never outputs a run that
                    // leaves the region.
                    List<Curve> pieces = P6TrimCurveToBoundary(jc, boundaryItems, tol);

                    if (pieces != null && pieces.Count > 0)
                        cleaned.AddRange(pieces);
                }
            }
            else
            {
                cleaned.AddRange(trimmed);
            }

            // Final filter: drops invalid or short curves and any curve with one of its 33 evenly
            // spaced samples outside the region. It then maps each survivor back onto the original
            // boundary plane; a curve whose transform throws is skipped.
            result.Clear();

            for (int i = 0; i < cleaned.Count; i++)
            {
                Curve local = cleaned[i];

                if (local == null || !local.IsValid)
                    continue;

                if (local.GetLength() <= tol * 4.0)
                    continue;

                if (!P6CurveSamplesInside(local, boundaryItems, tol, 33))
                    continue;

                try
                {
                    local.Transform(fromWorld);
                }
                catch
                {
                    continue;
                }

                result.Add(local);
            }

            return result;
        }

        /// <summary>
        /// Builds a degree-3 NURBS curve with four control points, which is a single cubic Bezier.
        /// The control points are a, a + unit(tanA)·handleLen, b + unit(tanB)·handleLen and b. A
        /// zero tangent that cannot be unitized, or any exception, returns null.
        /// </summary>
        private static Curve P6BezierQuarter(Point3d a, Vector3d tanA, Point3d b, Vector3d tanB, double handleLen)
        {
            try
            {
                Vector3d ta = tanA;
                Vector3d tb = tanB;

                if (!ta.Unitize())
                    return null;

                if (!tb.Unitize())
                    return null;

                Point3d c1 = a + ta * handleLen;
                Point3d c2 = b + tb * handleLen;

                List<Point3d> cps = new List<Point3d>(4) { a, c1, c2, b };

                NurbsCurve nc = NurbsCurve.Create(false, 3, cps);

                if (nc == null || !nc.IsValid)
                    return null;

                return nc;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Splits a copy of c at every parameter where it meets any boundary, then keeps each span
        /// between consecutive split values that lies inside the region. A span must pass three
        /// checks: its midpoint is inside, its length exceeds 4·tol, and all 33 sample points are
        /// inside. Null or empty input gives an empty list, not null.
        /// </summary>
        private static List<Curve> P6TrimCurveToBoundary(Curve c, List<BoundaryItem> boundaries, double tol)
        {
            List<Curve> result = new List<Curve>();

            if (c == null || !c.IsValid)
                return result;

            if (boundaries == null || boundaries.Count == 0)
                return result;

            Curve work = c.DuplicateCurve();

            if (work == null || !work.IsValid)
                return result;

            BoundingBox cb = work.GetBoundingBox(true);

            if (!cb.IsValid)
                return result;

            // The curve box is grown by 2·tol so that a curve just touching a boundary still gets
            // tested for intersections.
            cb.Inflate(tol * 2.0);

            List<double> split = new List<double>();

            // The domain ends are always split values, so the spans cover the whole curve. Values
            // closer than tol × 0.001 in parameter space are treated as one.
            P6AddUnique(split, work.Domain.T0, tol * 0.001);
            P6AddUnique(split, work.Domain.T1, tol * 0.001);

            for (int i = 0; i < boundaries.Count; i++)
            {
                BoundaryItem item = boundaries[i];

                if (item == null || item.Curve == null || !item.Curve.IsValid)
                    continue;

                if (!P6BoxesOverlap(cb, item.Box, tol))
                    continue;

                CurveIntersections intersections = Intersection.CurveCurve(work, item.Curve, tol, tol);

                if (intersections == null || intersections.Count == 0)
                    continue;

                for (int j = 0; j < intersections.Count; j++)
                {
                    if (intersections[j] == null)
                        continue;

                    // A point hit adds one split value. An overlap adds both ends of its interval
                    // on this curve, so the shared stretch becomes its own span and is judged by
                    // its midpoint.
                    if (intersections[j].IsPoint)
                    {
                        double t = P6ClampParameter(work, intersections[j].ParameterA);
                        P6AddUnique(split, t, tol * 0.001);
                    }
                    else if (intersections[j].IsOverlap)
                    {
                        double ta = P6ClampParameter(work, intersections[j].OverlapA.T0);
                        double tb = P6ClampParameter(work, intersections[j].OverlapA.T1);

                        P6AddUnique(split, ta, tol * 0.001);
                        P6AddUnique(split, tb, tol * 0.001);
                    }
                }
            }

            // After sorting, the list is deduplicated again, because near-equal values that were
            // far apart in insertion order are now adjacent.
            split.Sort();

            List<double> filtered = new List<double>();

            for (int i = 0; i < split.Count; i++)
                P6AddUnique(filtered, split[i], tol * 0.001);

            for (int i = 0; i < filtered.Count - 1; i++)
            {
                double a = filtered[i];
                double b = filtered[i + 1];

                // Skips spans too short in parameter space to trim.
                if (Math.Abs(b - a) <= tol * 0.001)
                    continue;

                double mid = (a + b) * 0.5;
                Point3d p = work.PointAt(mid);

                if (!P6InsideRegion(p, boundaries, tol))
                    continue;

                Curve part = null;

                try
                {
                    part = work.Trim(a, b);
                }
                catch
                {
                    part = null;
                }

                if (part == null || !part.IsValid)
                    continue;

                if (part.GetLength() <= tol * 4.0)
                    continue;

                if (!P6CurveSamplesInside(part, boundaries, tol, 33))
                    continue;

                result.Add(part);
            }

            return result;
        }

        /// <summary>
        /// Samples c at evenly spaced parameters including both ends, and reports false at the
        /// first sample outside the region. At least 3 samples are used; with 33, the step is one
        /// thirty-second of the domain.
        /// </summary>
        private static bool P6CurveSamplesInside(Curve c, List<BoundaryItem> boundaries, double tol, int samples)
        {
            if (c == null || !c.IsValid)
                return false;

            if (samples < 3)
                samples = 3;

            double t0 = c.Domain.T0;
            double t1 = c.Domain.T1;

            for (int k = 0; k < samples; k++)
            {
                double f = k / (double)(samples - 1);
                double t = t0 + (t1 - t0) * f;
                Point3d p = c.PointAt(t);

                if (!P6InsideRegion(p, boundaries, tol))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Applies an even-odd rule over all boundaries: a point inside an odd number of loops
        /// counts as inside, so a loop nested in another acts as a hole. A point on any boundary,
        /// within tol, counts as inside at once.
        /// </summary>
        private static bool P6InsideRegion(Point3d p, List<BoundaryItem> boundaries, double tol)
        {
            int insideCount = 0;

            for (int i = 0; i < boundaries.Count; i++)
            {
                BoundaryItem item = boundaries[i];

                if (item == null || item.Curve == null || !item.Curve.IsValid)
                    continue;

                // Quick reject using the inflated XY box, plus a further tol of slack. This avoids
                // the costlier Contains call for points clearly outside a loop.
                if (item.Box.IsValid)
                {
                    if (p.X < item.Box.Min.X - tol) continue;
                    if (p.X > item.Box.Max.X + tol) continue;
                    if (p.Y < item.Box.Min.Y - tol) continue;
                    if (p.Y > item.Box.Max.Y + tol) continue;
                }

                PointContainment pc = item.Curve.Contains(p, Plane.WorldXY, tol);

                if (pc == PointContainment.Coincident)
                    return true;

                if (pc == PointContainment.Inside)
                    insideCount++;
            }

            return (insideCount & 1) == 1;
        }

        /// <summary>
        /// Tries the curve's own plane first. If that fails, fits a plane to 64 evenly spaced
        /// samples and accepts it only when every sample lies within 10·tol of it. On failure, pl
        /// stays Plane.Unset and the method returns false.
        /// </summary>
        private static bool P6TryCurvePlane(Curve c, double tol, out Plane pl)
        {
            pl = Plane.Unset;

            if (c == null || !c.IsValid)
                return false;

            try
            {
                if (c.TryGetPlane(out pl, tol) && pl.IsValid)
                    return true;
            }
            catch
            {
            }

            List<Point3d> pts = new List<Point3d>();
            int n = 64;

            double t0 = c.Domain.T0;
            double t1 = c.Domain.T1;

            for (int i = 0; i < n; i++)
            {
                double t = t0 + (t1 - t0) * (i / (double)(n - 1));
                pts.Add(c.PointAt(t));
            }

            Plane fitted;
            double maxDeviation;

            if (Plane.FitPlaneToPoints(pts, out fitted, out maxDeviation) != PlaneFitResult.Success)
                return false;

            if (maxDeviation > tol * 10.0)
                return false;

            pl = fitted;
            return pl.IsValid;
        }

        /// <summary>
        /// Turns one input object into closed boundary curves appended to curves. Type checks run
        /// in order: unwrapped curves, then RhinoCommon value types, then Brep-like and mesh
        /// objects, then Grasshopper goo wrappers, and finally any non-string enumerable, which is
        /// walked recursively.
        /// </summary>
        private static void P6CollectCurves(object x, List<Curve> curves)
        {
            if (x == null || curves == null)
                return;

            double tol = P6DocTol();
            object v = P6Unwrap(x);

            if (v == null)
                return;

            // Curve is tested first, so curve subclasses go straight to closing and filtering.
            Curve c = v as Curve;
            if (c != null)
            {
                P6AddClosedCurve(c, curves, tol);
                return;
            }

            if (v is Circle)
            {
                Circle circle = (Circle)v;
                if (circle.IsValid)
                    P6AddClosedCurve(circle.ToNurbsCurve(), curves, tol);
                return;
            }

            if (v is Rectangle3d)
            {
                Rectangle3d rect = (Rectangle3d)v;
                if (rect.IsValid)
                    P6AddClosedCurve(rect.ToNurbsCurve(), curves, tol);
                return;
            }

            // A box becomes a closed Brep with no naked edges, so its boundary comes from the
            // largest face, as chosen in P6CollectBrepBoundaries.
            if (v is Box)
            {
                Box box = (Box)v;
                if (box.IsValid)
                {
                    Brep brep = box.ToBrep();
                    if (brep != null)
                        P6CollectBrepBoundaries(brep, curves, tol);
                }
                return;
            }

            if (v is Polyline)
            {
                Polyline pl = (Polyline)v;
                if (pl.IsValid)
                    P6AddClosedCurve(new PolylineCurve(pl), curves, tol);
                return;
            }

            // A line or arc reaches P6AddClosedCurve, which tries to close it and drops it if it
            // stays open.
            if (v is Line)
            {
                Line ln = (Line)v;
                if (ln.IsValid)
                    P6AddClosedCurve(new LineCurve(ln), curves, tol);
                return;
            }

            if (v is Arc)
            {
                Arc arc = (Arc)v;
                if (arc.IsValid)
                    P6AddClosedCurve(new ArcCurve(arc), curves, tol);
                return;
            }

            if (v is Ellipse)
            {
                Ellipse e = (Ellipse)v;
                if (e.IsValid)
                    P6AddClosedCurve(e.ToNurbsCurve(), curves, tol);
                return;
            }

            Brep brp = v as Brep;
            if (brp != null)
            {
                P6CollectBrepBoundaries(brp, curves, tol);
                return;
            }

            BrepFace bf = v as BrepFace;
            if (bf != null)
            {
                Brep fb = bf.DuplicateFace(false);
                if (fb != null)
                    P6CollectBrepBoundaries(fb, curves, tol);
                return;
            }

            Surface sf = v as Surface;
            if (sf != null)
            {
                Brep sb = sf.ToBrep();
                if (sb != null)
                    P6CollectBrepBoundaries(sb, curves, tol);
                return;
            }

            Extrusion ex = v as Extrusion;
            if (ex != null)
            {
                Brep exb = ex.ToBrep();
                if (exb != null)
                    P6CollectBrepBoundaries(exb, curves, tol);
                return;
            }

            Mesh msh = v as Mesh;
            if (msh != null)
            {
                P6CollectMeshBoundaries(msh, curves, tol);
                return;
            }

            Grasshopper.Kernel.Types.GH_Circle ghc = v as Grasshopper.Kernel.Types.GH_Circle;
            if (ghc != null)
            {
                Circle circle = ghc.Value;
                if (circle.IsValid)
                    P6AddClosedCurve(circle.ToNurbsCurve(), curves, tol);
                return;
            }

            Grasshopper.Kernel.Types.GH_Rectangle ghr = v as Grasshopper.Kernel.Types.GH_Rectangle;
            if (ghr != null)
            {
                Rectangle3d rect = ghr.Value;
                if (rect.IsValid)
                    P6AddClosedCurve(rect.ToNurbsCurve(), curves, tol);
                return;
            }

            Grasshopper.Kernel.Types.GH_Box ghb = v as Grasshopper.Kernel.Types.GH_Box;
            if (ghb != null)
            {
                Box box = ghb.Value;
                if (box.IsValid)
                {
                    Brep brep = box.ToBrep();
                    if (brep != null)
                        P6CollectBrepBoundaries(brep, curves, tol);
                }
                return;
            }

            // Generic goo is offered as curve, circle, rectangle and box, in that order, and the
            // first successful cast wins.
            Grasshopper.Kernel.Types.IGH_Goo goo = v as Grasshopper.Kernel.Types.IGH_Goo;
            if (goo != null)
            {
                Curve gc;
                if (goo.CastTo(out gc) && gc != null && gc.IsValid)
                {
                    P6AddClosedCurve(gc, curves, tol);
                    return;
                }

                Circle gcircle;
                if (goo.CastTo(out gcircle) && gcircle.IsValid)
                {
                    P6AddClosedCurve(gcircle.ToNurbsCurve(), curves, tol);
                    return;
                }

                Rectangle3d grect;
                if (goo.CastTo(out grect) && grect.IsValid)
                {
                    P6AddClosedCurve(grect.ToNurbsCurve(), curves, tol);
                    return;
                }

                Box gbox;
                if (goo.CastTo(out gbox) && gbox.IsValid)
                {
                    Brep gbrep = gbox.ToBrep();
                    if (gbrep != null)
                        P6CollectBrepBoundaries(gbrep, curves, tol);
                    return;
                }
            }

            IEnumerable enumerable = v as IEnumerable;
            // Strings are excluded because a string enumerates its characters.
            if (enumerable != null && !(v is string))
            {
                foreach (object item in enumerable)
                    P6CollectCurves(item, curves);
            }
        }

        /// <summary>
        /// Adds a closed copy of input. It tries MakeClosed on an open curve and rejects the result
        /// if it is still open or no longer than 4·tol. The caller's curve is never modified.
        /// </summary>
        private static void P6AddClosedCurve(Curve input, List<Curve> curves, double tol)
        {
            if (input == null || !input.IsValid)
                return;

            if (curves == null)
                return;

            Curve curve = input.DuplicateCurve();

            if (curve == null || !curve.IsValid)
                return;

            if (!curve.IsClosed)
            {
                try
                {
                    curve.MakeClosed(tol);
                }
                catch
                {
                }
            }

            if (!curve.IsClosed)
                return;

            if (curve.GetLength() <= tol * 4.0)
                return;

            curves.Add(curve);
        }

        /// <summary>
        /// Takes boundaries from naked edges when there are any. A closed Brep has none, so the
        /// outer loops of its largest-area face are used. If no face yields an area, all edges are
        /// joined instead.
        /// </summary>
        private static void P6CollectBrepBoundaries(Brep brep, List<Curve> curves, double tol)
        {
            if (brep == null || !brep.IsValid)
                return;

            if (curves == null)
                return;

            Curve[] naked = null;

            try
            {
                // Both outer and inner naked edges are duplicated, so holes in an open surface
                // become extra loops; the even-odd test then treats them as holes.
                naked = brep.DuplicateNakedEdgeCurves(true, true);
            }
            catch
            {
                naked = null;
            }

            if (naked != null && naked.Length > 0)
            {
                P6AddJoinedCurves(naked, curves, tol);
                return;
            }

            int bestFace = -1;
            double bestArea = -1.0;

            for (int i = 0; i < brep.Faces.Count; i++)
            {
                Brep fb = null;

                try
                {
                    fb = brep.Faces[i].DuplicateFace(false);
                }
                catch
                {
                    fb = null;
                }

                if (fb == null || !fb.IsValid)
                    continue;

                AreaMassProperties amp = null;

                try
                {
                    amp = AreaMassProperties.Compute(fb);
                }
                catch
                {
                    amp = null;
                }

                if (amp != null && amp.Area > bestArea)
                {
                    bestArea = amp.Area;
                    bestFace = i;
                }
            }

            // Only outer loops of the chosen face are taken; inner trim loops of that face are
            // ignored.
            if (bestFace >= 0)
            {
                BrepFace face = brep.Faces[bestFace];

                for (int l = 0; l < face.Loops.Count; l++)
                {
                    BrepLoop loop = face.Loops[l];

                    if (loop == null)
                        continue;

                    if (loop.LoopType != BrepLoopType.Outer)
                        continue;

                    Curve lc = null;

                    try
                    {
                        lc = loop.To3dCurve();
                    }
                    catch
                    {
                        lc = null;
                    }

                    if (lc != null && lc.IsValid)
                        P6AddClosedCurve(lc, curves, tol);
                }

                return;
            }

            Curve[] edges = null;

            try
            {
                edges = brep.DuplicateEdgeCurves(true);
            }
            catch
            {
                edges = null;
            }

            if (edges != null && edges.Length > 0)
                P6AddJoinedCurves(edges, curves, tol);
        }

        /// <summary>
        /// Joins edge pieces with the looser tolerance 4·tol before closing them. If the join
        /// throws or returns nothing, each input curve is tried on its own.
        /// </summary>
        private static void P6AddJoinedCurves(Curve[] input, List<Curve> curves, double tol)
        {
            if (input == null || input.Length == 0)
                return;

            if (curves == null)
                return;

            Curve[] joined = null;

            try
            {
                joined = Curve.JoinCurves(input, tol * 4.0);
            }
            catch
            {
                joined = null;
            }

            if (joined != null && joined.Length > 0)
            {
                for (int i = 0; i < joined.Length; i++)
                    P6AddClosedCurve(joined[i], curves, tol);

                return;
            }

            for (int i = 0; i < input.Length; i++)
                P6AddClosedCurve(input[i], curves, tol);
        }

        /// <summary>
        /// Each naked-edge polyline of the mesh becomes a candidate loop. A mesh with no naked
        /// edges adds nothing.
        /// </summary>
        private static void P6CollectMeshBoundaries(Mesh mesh, List<Curve> curves, double tol)
        {
            if (mesh == null || !mesh.IsValid)
                return;

            if (curves == null)
                return;

            Polyline[] naked = null;

            try
            {
                naked = mesh.GetNakedEdges();
            }
            catch
            {
                naked = null;
            }

            if (naked == null || naked.Length == 0)
                return;

            for (int i = 0; i < naked.Length; i++)
            {
                Polyline pl = naked[i];

                if (!pl.IsValid)
                    continue;

                P6AddClosedCurve(new PolylineCurve(pl), curves, tol);
            }
        }

        /// <summary>
        /// Recursively strips GH_ObjectWrapper and goo wrappers down to the underlying value. The
        /// sv != x reference check stops the recursion when a goo returns itself. Exceptions from
        /// ScriptVariable leave x as it is.
        /// </summary>
        private static object P6Unwrap(object x)
        {
            if (x == null)
                return null;

            Grasshopper.Kernel.Types.GH_ObjectWrapper wrapper = x as Grasshopper.Kernel.Types.GH_ObjectWrapper;
            if (wrapper != null)
                return P6Unwrap(wrapper.Value);

            Grasshopper.Kernel.Types.IGH_Goo goo = x as Grasshopper.Kernel.Types.IGH_Goo;
            if (goo != null)
            {
                try
                {
                    object sv = goo.ScriptVariable();
                    if (sv != null && sv != x)
                        return P6Unwrap(sv);
                }
                catch
                {
                }
            }

            return x;
        }

        /// <summary>
        /// Intersection parameters can fall slightly outside the domain; clamping keeps split
        /// values valid for Trim and PointAt.
        /// </summary>
        private static double P6ClampParameter(Curve c, double t)
        {
            if (c == null)
                return t;

            if (t < c.Domain.T0)
                return c.Domain.T0;

            if (t > c.Domain.T1)
                return c.Domain.T1;

            return t;
        }

        /// <summary>
        /// Linear scan, so building a list of n values costs O(n²). A value within tolerance of any
        /// existing entry is dropped, which keeps the first one inserted.
        /// </summary>
        private static void P6AddUnique(List<double> values, double value, double tolerance)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (Math.Abs(values[i] - value) <= tolerance)
                    return;
            }

            values.Add(value);
        }

        /// <summary>
        /// Compares only X and Y with tol slack, because all work happens in the XY plane. An
        /// invalid box never overlaps anything.
        /// </summary>
        private static bool P6BoxesOverlap(BoundingBox a, BoundingBox b, double tol)
        {
            if (!a.IsValid || !b.IsValid)
                return false;

            if (a.Max.X < b.Min.X - tol) return false;
            if (a.Min.X > b.Max.X + tol) return false;
            if (a.Max.Y < b.Min.Y - tol) return false;
            if (a.Min.Y > b.Max.Y + tol) return false;

            return true;
        }

        /// <summary>
        /// Uses the active document's absolute tolerance when one exists and is positive;
        /// otherwise, or on any exception, returns 0.001.
        /// </summary>
        private static double P6DocTol()
        {
            try
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;

                if (doc != null && doc.ModelAbsoluteTolerance > RhinoMath.ZeroTolerance)
                    return doc.ModelAbsoluteTolerance;
            }
            catch
            {
            }

            return 0.001;
        }

        private static double P6Clamp01(double x)
        {
            if (x < 0.0) return 0.0;
            if (x > 1.0) return 1.0;
            return x;
        }

        /// <summary>
        /// Cubic ease curve 3t² − 2t³ on a clamped t; for example, 0.25 maps to 0.15625 and 0.5
        /// maps to 0.5.
        /// </summary>
        private static double P6SmoothStep01(double t)
        {
            t = P6Clamp01(t);
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>
        /// Not clamped: t outside 0..1 extrapolates beyond a and b.
        /// </summary>
        private static double P6Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Pairs a boundary curve with its box grown by 2·tol on every side. That margin plus the
        /// tol slack in the overlap and region checks stops touching geometry from being culled.
        /// The curve is referenced, not copied.
        /// </summary>
        private class BoundaryItem
        {
            public Curve Curve;
            public BoundingBox Box;

            public BoundaryItem(Curve curve, double tol)
            {
                Curve = curve;
                Box = curve.GetBoundingBox(true);
                if (Box.IsValid)
                    Box.Inflate(tol * 2.0);
            }
        }

        protected override Bitmap Icon => IconLoader.Load(GetType());

        public override Guid ComponentGuid => new Guid("2F31E8CB-5B45-4A7D-97EC-1DB8A052D1B7");
    }
}

/*
 * Generates a lattice of edge curves inside closed planar boundaries and outputs the clipped
 * pieces together with the boundaries. SolveInstance reads the boundary objects, mode and density,
 * and Execute does the work: it gathers closed curves, moves them from the plane of the first one
 * into world XY, and lays a staggered point grid over their combined bounding box. Each grid quad
 * is split into two triangles whose edges are stored once in a dictionary keyed by rounded
 * coordinates. Each edge is then bent by mode and density, cut at its boundary crossings and kept
 * where span midpoints pass an even-odd inside test, before everything is mapped back. The
 * remaining helpers turn Grasshopper wrappers, primitives, breps and meshes into closed curves,
 * and supply tolerance, plane-fit, parameter and interpolation arithmetic.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Collections;

using CncPath;

namespace CncPath
{
    /// <summary>
    /// Grasshopper component wrapper; all geometry work runs in static methods, so no state is
    /// shared between solutions.
    /// </summary>
    public class Pattern15 : GH_Component
    {
        public Pattern15()
            : base(
                "Pattern15",
                "P15",
                "Generates pattern 15 inside closed planar boundaries.",
                "CNC.Path",
                "Pattern")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Read as plain objects in list access, so any mix of curves or wrapped geometry can
            // arrive here.
            p.AddGenericParameter("Boundary", "B", "Closed planar boundary curves that limit the generated pattern.", GH_ParamAccess.list);
            // Values outside 0..1 are accepted here and clamped later in Execute.
            p.AddNumberParameter("Mode", "M", "Pattern variation from 0 to 1.", GH_ParamAccess.item, 0.5);
            p.AddNumberParameter("Density", "D", "Pattern density from 0 to 1.", GH_ParamAccess.item, 0.3);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // The list holds the clipped pattern pieces followed by the boundary curves
            // themselves.
            p.AddCurveParameter("Pattern", "P", "Generated pattern curves clipped inside the boundaries.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<object> Boundary = new List<object>();
            // These locals start at the registered defaults, so a failed GetData below leaves the
            // default in place.
            double Mode = 0.5;
            double Density = 0.3;

            // With no boundary data the component returns before SetDataList, so the output stays
            // empty for this solution.
            if (!DA.GetDataList(0, Boundary)) return;
            DA.GetData(1, ref Mode);
            DA.GetData(2, ref Density);

            var result = Execute(Boundary, Mode, Density);
            DA.SetDataList(0, result);
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load(GetType());
        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it must stay
        /// constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("26A27010-5E66-46E3-81F1-13B86F7E4C8F");

        // ============================================================
        // Pattern 15
        // Honeycomb-like pattern.
        // Mode morphs cell walls/edges.
        // Density controls physical cell size.
        // ============================================================

        private class BoundaryItem
        {
            /// <summary>
            /// Boundary curve already moved into world XY with its seam shifted.
            /// </summary>
            public Curve Curve;
            /// <summary>
            /// Curve bounds grown by twice the tolerance; used for cheap rejection before the
            /// costlier intersection and containment calls.
            /// </summary>
            public BoundingBox Box;

            public BoundaryItem(Curve curve, double tol)
            {
                Curve = curve;
                Box = curve.GetBoundingBox(true);
                if (Box.IsValid)
                    Box.Inflate(tol * 2.0);
            }
        }

        /// <summary>
        /// Runs the whole pipeline and returns an empty list at any stage where nothing usable
        /// remains (no boundaries, no closed curves, degenerate extents), so the component never
        /// throws on bad input.
        /// </summary>
        private static List<Curve> Execute(
            List<object> Boundary,
            double Mode,
            double Density)
        {
            var output = new List<Curve>();

            // The tolerance drives closing, length filters, intersections and parameter
            // de-duplication throughout; with no active document it falls back to 0.01.
            double tol = P15DocTol();
            if (tol <= RhinoMath.ZeroTolerance) tol = 0.01;

            var rawBoundaries = new List<Curve>();

            if (Boundary != null)
            {
                for (int i = 0; i < Boundary.Count; i++)
                {
                    // Each input item is handed to PatternInput.CollectPlanarBoundaries, which
                    // appends whatever curves it extracts to rawBoundaries.
                    PatternInput.CollectPlanarBoundaries(Boundary[i], rawBoundaries, tol);
                }
            }

            if (rawBoundaries.Count == 0)
                return output;

            // Convert/copy boundaries safely.
            // Project to world XY if needed, generate pattern in world XY,
            // then move final result back to the first boundary plane.
            var source = new List<Curve>();
            for (int i = 0; i < rawBoundaries.Count; i++)
            {
                Curve sourceCurve = rawBoundaries[i];

                if (sourceCurve == null || !sourceCurve.IsValid)
                    continue;

                // Working on a duplicate means MakeClosed below never modifies the curves held in
                // rawBoundaries.
                Curve c = sourceCurve.DuplicateCurve();
                if (c == null || !c.IsValid)
                    continue;

                if (!c.IsClosed)
                {
                    try { c.MakeClosed(tol); } catch { }
                }

                // Closed curves of length 4 × tol or less are dropped; with tol 0.01 that rejects
                // loops of 0.04 units or shorter.
                if (c.IsClosed && c.GetLength() > tol * 4.0)
                    source.Add(c);
            }

            if (source.Count == 0)
                return output;

            Plane originalPlane;
            // Only the first surviving curve sets the plane; every other boundary is moved by the
            // same transform, so they must share that plane to land flat in XY.
            if (!P15TryCurvePlane(source[0], tol, out originalPlane))
                originalPlane = Plane.WorldXY;

            Transform toXY =
                Transform.PlaneToPlane(originalPlane, Plane.WorldXY);

            // Inverse of toXY, applied to every output curve at the end so results sit where the
            // first boundary was.
            Transform toOriginal =
                Transform.PlaneToPlane(Plane.WorldXY, originalPlane);

            var boundaries = new List<Curve>();

            for (int i = 0; i < source.Count; i++)
            {
                Curve c = source[i].DuplicateCurve();
                if (c == null || !c.IsValid)
                    continue;

                c.Transform(toXY);

                if (c == null || !c.IsValid)
                    continue;

                if (!c.IsClosed)
                {
                    try { c.MakeClosed(tol); } catch { }
                }

                if (!c.IsClosed)
                    continue;

                // The seam is moved before the curves are wrapped in BoundaryItem, so clipping and
                // output both use the seam-shifted curves.
                P15MoveClosedCurveSeam(c);
                boundaries.Add(c);
            }

            if (boundaries.Count == 0)
                return output;

            var items = new List<BoundaryItem>();

            for (int i = 0; i < boundaries.Count; i++)
            {
                var item = new BoundaryItem(
                    boundaries[i],
                    tol);

                if (item.Box.IsValid)
                    items.Add(item);
            }

            if (items.Count == 0)
                return output;

            // Union of the inflated boxes; the grid is sized from it, so all boundaries, holes
            // included, share one lattice.
            var total = BoundingBox.Empty;

            for (int i = 0; i < items.Count; i++)
            {
                var box = items[i].Box;

                if (!box.IsValid)
                    continue;

                if (!total.IsValid)
                    total = box;
                else
                    total.Union(box);
            }

            if (!total.IsValid)
                return output;

            double width =
                total.Max.X - total.Min.X;

            double height =
                total.Max.Y - total.Min.Y;

            // A boundary that is a thin sliver in X or Y gives no room for cells, so nothing is
            // generated.
            if (width <= tol || height <= tol)
                return output;

            double mode =
                P15Clamp01(Mode);

            double density =
                P15Clamp01(Density);

            // Higher density = smaller cells.
            // Density 0  -> larger cells.
            // Density 1  -> smaller cells.
            int targetCols =
                6 +
                (int)Math.Round(
                    density * 34.0);

            // Example: density 0.3 gives 6 + round(10.2) = 16 columns; the clamp keeps the count
            // between 6 and 48.
            targetCols =
                Math.Max(
                    6,
                    Math.Min(
                        48,
                        targetCols));

            // Cell size comes from width alone; height reuses it, so cells stay the same shape on
            // tall or wide regions. Width 100 with 16 columns gives 6.25.
            double cellSize =
                width / targetCols;

            // Height of an equilateral triangle with side cellSize, so alternate rows spaced this
            // far apart with a half-cell shift form a triangular lattice. 6.25 gives about 5.41.
            double rowStep =
                cellSize * Math.Sqrt(3.0) * 0.5;

            if (rowStep <= tol)
                return output;

            // Grid starts four rows below the box and gets eight extra rows so it overruns both
            // ends. Height 50 with rowStep 5.41 gives ceil(9.24) + 8 = 18 rows.
            int rows =
                (int)Math.Ceiling(height / rowStep) + 8;

            // Ten extra columns with startX four cells to the left make the grid overrun the box
            // on both sides, even after the half-cell shift of odd rows.
            int cols =
                targetCols + 10;

            double startX =
                total.Min.X - cellSize * 4.0;

            double startY =
                total.Min.Y - rowStep * 4.0;

            // Indexed as points[row][col]; every row has the same count, which the quad loop below
            // relies on for col + 1.
            var points = new List<List<Point3d>>();

            for (int row = 0; row < rows; row++)
            {
                var list =
                    new List<Point3d>();

                double y =
                    startY + row * rowStep;

                // Shifting odd rows by half a cell staggers the grid; each point sits above the
                // gap between two points of the next row.
                double rowOffset =
                    (row % 2 == 0)
                        ? 0.0
                        : cellSize * 0.5;

                for (int col = 0; col < cols; col++)
                {
                    double x =
                        startX + col * cellSize + rowOffset;

                    list.Add(
                        new Point3d(
                            x,
                            y,
                            0.0));
                }

                points.Add(list);
            }

            // Adjacent triangles share edges; keying by P15EdgeKey makes a shared edge appear
            // once, so no curve is output twice.
            var rawEdges =
                new Dictionary<string, Line>();

            // Each iteration takes the quad a, b (this row) and c, d (next row); the last row and
            // column serve only as corners.
            for (int row = 0; row < rows - 1; row++)
            {
                for (int col = 0; col < cols - 1; col++)
                {
                    Point3d a =
                        points[row][col];

                    Point3d b =
                        points[row][col + 1];

                    Point3d c =
                        points[row + 1][col];

                    Point3d d =
                        points[row + 1][col + 1];

                    // The quad bounds are grown by one cell and one row step in XY so quads just
                    // outside still count, and given a Z span of ±tol so they can overlap the
                    // flat, slightly inflated total box.
                    var cellBox =
                        new BoundingBox(
                            new Point3d(
                                Math.Min(
                                    Math.Min(a.X, b.X),
                                    Math.Min(c.X, d.X)) - cellSize,
                                Math.Min(
                                    Math.Min(a.Y, b.Y),
                                    Math.Min(c.Y, d.Y)) - rowStep,
                                -tol),
                            new Point3d(
                                Math.Max(
                                    Math.Max(a.X, b.X),
                                    Math.Max(c.X, d.X)) + cellSize,
                                Math.Max(
                                    Math.Max(a.Y, b.Y),
                                    Math.Max(c.Y, d.Y)) + rowStep,
                                 tol));

                    // Coarse culling only; quads that pass are still clipped exactly later.
                    if (!P15BoxesOverlap(
                            cellBox,
                            total))
                    {
                        continue;
                    }

                    // Alternating triangle diagonal creates honeycomb/zigzag-like topology.
                    if (row % 2 == 0)
                    {
                        // Even rows join a to d and odd rows join b to c. With the half-cell
                        // shift, horizontal and a–c, b–d edges have length cellSize while these
                        // diagonals come out at √3 × cellSize, e.g. 6.25 and about 10.83.
                        P15AddTriangle(rawEdges, a, c, d);
                        P15AddTriangle(rawEdges, a, d, b);
                    }
                    else
                    {
                        P15AddTriangle(rawEdges, a, c, b);
                        P15AddTriangle(rawEdges, b, c, d);
                    }
                }
            }

            // Edge direction is whatever order the first triangle that added it used, and that
            // direction decides which side the bend goes to.
            foreach (Line raw in rawEdges.Values)
            {
                Curve edge =
                    P15CreateMorphEdge(
                        raw.From,
                        raw.To,
                        mode,
                        density,
                        tol);

                if (edge == null || !edge.IsValid)
                    continue;

                var clipped =
                    P15ClipCurveInside(
                        edge,
                        items,
                        tol);

                for (int i = 0; i < clipped.Count; i++)
                {
                    Curve c = clipped[i];

                    if (c == null || !c.IsValid)
                        continue;

                    double len = 0.0;
                    // A failed length evaluation drops that piece rather than the whole result.
                    try { len = c.GetLength(); } catch { continue; }

                    // Pieces of 2 × tol or shorter, such as slivers where an edge grazes a
                    // boundary, are discarded.
                    if (len <= tol * 2.0)
                        continue;

                    // Pieces are moved back only after clipping, since clipping and containment
                    // work in world XY.
                    c.Transform(toOriginal);
                    output.Add(c);
                }
            }

            // Output original boundaries too.
            // Mapped back to the original boundary plane.
            for (int i = 0; i < boundaries.Count; i++)
            {
                // The boundaries are duplicated so the mapped-back copies are independent of the
                // curves held in items.
                Curve c = boundaries[i].DuplicateCurve();
                if (c == null || !c.IsValid)
                    continue;

                c.Transform(toOriginal);
                output.Add(c);
            }

            return output;
        }

        /// <summary>
        /// Adds the three sides a-b, b-c, c-a; sides already present from a neighbouring triangle
        /// are skipped.
        /// </summary>
        private static void P15AddTriangle(
            Dictionary<string, Line> edges,
            Point3d a,
            Point3d b,
            Point3d c)
        {
            P15AddEdge(edges, a, b);
            P15AddEdge(edges, b, c);
            P15AddEdge(edges, c, a);
        }

        /// <summary>
        /// The first insertion wins, so a later reversed copy of the same edge leaves the stored
        /// direction unchanged.
        /// </summary>
        private static void P15AddEdge(
            Dictionary<string, Line> edges,
            Point3d a,
            Point3d b)
        {
            string key = P15EdgeKey(a, b);

            if (!edges.ContainsKey(key))
                edges.Add(key, new Line(a, b));
        }

        /// <summary>
        /// Builds a five-point path from a to b with the midpoint pushed sideways. Smoothed mode 0
        /// gives a straight line, below 0.55 a polyline with one kink, and otherwise a degree-3
        /// curve through the same points. Returns null for edges of tol length or less.
        /// </summary>
        private static Curve P15CreateMorphEdge(
            Point3d a,
            Point3d b,
            double mode,
            double density,
            double tol)
        {
            var dir = b - a;
            double len = dir.Length;

            if (len <= tol)
                return null;

            // Smoothstep keeps small mode values close to straight and flattens the response near
            // 1.
            double m =
                P15Smooth(mode);

            // Mode exactly 0 yields m = 0, so edges stay plain lines.
            if (m < 0.001)
                return new LineCurve(a, b);

            // Direction rotated by +90° in the XY plane; its length equals the XY length of dir,
            // so an edge with almost no XY extent is left straight.
            var normal =
                new Vector3d(
                    -dir.Y,
                    dir.X,
                    0.0);

            if (normal.Length <= tol)
                return new LineCurve(a, b);

            normal.Unitize();

            // The edge angle in 60° steps picks the bend side by parity. Example: a horizontal
            // edge gives 0 steps, even, so +1; an edge at 60° gives 1 step, odd, so −1.
            double side =
                ((int)Math.Abs(Math.Round(Math.Atan2(dir.Y, dir.X) / (Math.PI / 3.0))) % 2 == 0)
                    ? 1.0
                    : -1.0;

            // Offset grows with edge length, mode and density. Example: length 6.25, mode 0.5 (m
            // 0.5, factor 0.0975) and density 0.3 (factor 0.755) give about 0.46.
            double bend =
                len *
                P15Lerp(0.015, 0.18, m) *
                P15Lerp(0.65, 1.0, density);

            var p0 =
                a;

            // The quarter points stay on the straight segment, so only the midpoint leaves it and
            // both ends meet neighbouring edges exactly at the lattice points.
            var p1 =
                a + dir * 0.25;

            var p2 =
                a + dir * 0.50 + normal * side * bend;

            var p3 =
                a + dir * 0.75;

            var p4 =
                b;

            var pl =
                new Polyline();

            pl.Add(p0);
            pl.Add(p1);
            pl.Add(p2);
            pl.Add(p3);
            pl.Add(p4);

            // m reaches 0.55 at a mode of roughly 0.53, so lower modes give kinked polylines.
            if (m < 0.55)
                return new PolylineCurve(pl);

            var pts =
                new List<Point3d>();

            for (int i = 0; i < pl.Count; i++)
                pts.Add(pl[i]);

            Curve crv = null;
            try
            {
                // Interpolates a cubic through the five points, so the curve still passes through
                // a, b and the offset midpoint; on failure the polyline is returned instead.
                crv = Curve.CreateInterpolatedCurve(pts, 3);
            }
            catch { crv = null; }

            if (crv == null || !crv.IsValid)
                return new PolylineCurve(pl);

            return crv;
        }

        /// <summary>
        /// Splits crv at every crossing with any boundary, tests the midpoint of each span with the
        /// even-odd inside test, and returns the trimmed spans that pass. Returns an empty list for
        /// null or invalid curves or an empty boundary list.
        /// </summary>
        private static List<Curve> P15ClipCurveInside(
            Curve crv,
            List<BoundaryItem> boundaries,
            double tol)
        {
            var result = new List<Curve>();

            if (crv == null || !crv.IsValid)
                return result;

            if (boundaries == null || boundaries.Count == 0)
                return result;

            // Trimming and evaluation run on a copy, so the caller's curve is never modified.
            var cutCurve = crv.DuplicateCurve();
            if (cutCurve == null || !cutCurve.IsValid)
                return result;

            var curveBox =
                cutCurve.GetBoundingBox(
                    true);

            if (!curveBox.IsValid)
                return result;

            curveBox.Inflate(tol * 2.0);

            var ts =
                new List<double>();

            // The domain ends are always split points, so the spans together cover the whole
            // curve.
            ts.Add(cutCurve.Domain.T0);
            ts.Add(cutCurve.Domain.T1);

            for (int b = 0; b < boundaries.Count; b++)
            {
                BoundaryItem item =
                    boundaries[b];

                if (item == null)
                    continue;

                if (item.Curve == null || !item.Curve.IsValid)
                    continue;

                // Boundaries whose inflated box misses the curve's inflated box cannot intersect
                // it and skip the intersection call.
                if (!P15BoxesOverlap(
                        curveBox,
                        item.Box))
                {
                    continue;
                }

                var ci =
                    Intersection.CurveCurve(
                        cutCurve,
                        item.Curve,
                        tol,
                        tol);

                if (ci == null)
                    continue;

                for (int i = 0; i < ci.Count; i++)
                {
                    if (ci[i] == null)
                        continue;

                    if (ci[i].IsPoint)
                    {
                        // Crossing parameters are pulled just inside the domain so one at an end
                        // can merge with the end value in P15AddUnique.
                        double t =
                            P15NormalizeParameterInsideDomain(
                                cutCurve,
                                ci[i].ParameterA,
                                tol);

                        P15AddUnique(ts, t, tol * 0.01);
                    }
                    else if (ci[i].IsOverlap)
                    {
                        // For a shared stretch both ends of the overlap become split points, so
                        // the overlapped span is tested on its own.
                        double a =
                            P15NormalizeParameterInsideDomain(
                                cutCurve,
                                ci[i].OverlapA.T0,
                                tol);

                        double b2 =
                            P15NormalizeParameterInsideDomain(
                                cutCurve,
                                ci[i].OverlapA.T1,
                                tol);

                        P15AddUnique(ts, a, tol * 0.01);
                        P15AddUnique(ts, b2, tol * 0.01);
                    }
                }
            }

            // Spans must be between consecutive parameters, so sorting has to come before the span
            // loop.
            ts.Sort();

            var final = new List<double>();
            for (int i = 0; i < ts.Count; i++)
                P15AddUnique(final, ts[i], tol * 0.01);

            for (int i = 0; i < final.Count - 1; i++)
            {
                double a = final[i];
                double b = final[i + 1];

                if (Math.Abs(b - a) <= tol * 0.01)
                    continue;

                // Example: split points 0, 0.3, 0.7 and 1 test the spans at 0.15, 0.5 and 0.85;
                // each span is kept or dropped whole.
                double mid =
                    (a + b) * 0.5;

                Point3d p =
                    cutCurve.PointAt(mid);

                if (!P15InsideRegion(
                        p,
                        boundaries,
                        tol))
                {
                    continue;
                }

                Curve part = null;
                try
                {
                    // Only spans whose midpoint passed are trimmed out, so a curve that never
                    // crosses a boundary is returned whole or not at all.
                    part = cutCurve.Trim(a, b);
                }
                catch { part = null; }

                if (part != null && part.IsValid)
                    result.Add(part);
            }

            return result;
        }

        /// <summary>
        /// Key rounds X and Y to 1e-4 and ignores Z; the two endpoint strings are sorted, so a-b
        /// and b-a give the same key. Example: (1.23456, 2) becomes "12346_20000".
        /// </summary>
        private static string P15EdgeKey(Point3d a, Point3d b)
        {
            long ax = (long)Math.Round(a.X * 10000.0);
            long ay = (long)Math.Round(a.Y * 10000.0);
            long bx = (long)Math.Round(b.X * 10000.0);
            long by = (long)Math.Round(b.Y * 10000.0);

            string ka =
                ax.ToString() + "_" + ay.ToString();

            string kb =
                bx.ToString() + "_" + by.ToString();

            if (string.Compare(ka, kb) < 0)
                return ka + "__" + kb;

            return kb + "__" + ka;
        }

        /// <summary>
        /// Even-odd rule over all boundaries: a point inside an outer loop and one hole counts 2
        /// and is outside, inside only the outer loop counts 1 and is inside.
        /// </summary>
        private static bool P15InsideRegion(
            Point3d p,
            List<BoundaryItem> boundaries,
            double tol)
        {
            int containedCount = 0;

            for (int b = 0; b < boundaries.Count; b++)
            {
                BoundaryItem item =
                    boundaries[b];

                if (item == null)
                    continue;

                if (item.Curve == null || !item.Curve.IsValid)
                    continue;

                if (item.Box.IsValid)
                {
                    // Points beyond the inflated box plus another tol cannot be inside that curve,
                    // so Contains is skipped.
                    if (p.X < item.Box.Min.X - tol) continue;
                    if (p.X > item.Box.Max.X + tol) continue;
                    if (p.Y < item.Box.Min.Y - tol) continue;
                    if (p.Y > item.Box.Max.Y + tol) continue;
                }

                // Containment is tested in world XY, which is where the boundaries were moved.
                var containment =
                    item.Curve.Contains(
                        p,
                        Plane.WorldXY,
                        tol);

                // A point on any boundary counts as inside at once, whatever the other curves say.
                if (containment == PointContainment.Coincident)
                    return true;

                if (containment == PointContainment.Inside)
                    containedCount++;
            }

            return (containedCount % 2) == 1;
        }

        /// <summary>
        /// Turns one Grasshopper input item into closed curves appended to curves, unwrapping first
        /// and then testing its type in order. BrepFace is tested before Surface because a BrepFace
        /// is also a Surface. Unknown enumerables are walked recursively.
        /// </summary>
        private static void P15CollectCurves(
            object x,
            List<Curve> curves,
            double tol)
        {
            if (x == null || curves == null)
                return;

            object unwrapped =
                P15Unwrap(x);

            if (unwrapped == null)
                return;

            var curve =
                unwrapped as Curve;

            if (curve != null)
            {
                P15AddClosedCurve(
                    curve,
                    curves,
                    tol);

                return;
            }

            // Circle, Rectangle3d, Box, Polyline, Line, Arc and Ellipse are structs, so they
            // arrive boxed and are matched with is and an explicit cast.
            if (unwrapped is Circle)
            {
                Circle c = (Circle)unwrapped;

                if (c.IsValid)
                {
                    P15AddClosedCurve(
                        c.ToNurbsCurve(),
                        curves,
                        tol);
                }

                return;
            }

            if (unwrapped is Rectangle3d)
            {
                Rectangle3d r = (Rectangle3d)unwrapped;

                if (r.IsValid)
                {
                    P15AddClosedCurve(
                        r.ToNurbsCurve(),
                        curves,
                        tol);
                }

                return;
            }

            // A box becomes a closed brep with no naked edges, so its outline comes from the outer
            // loop of its largest face.
            if (unwrapped is Box)
            {
                Box box = (Box)unwrapped;

                if (box.IsValid)
                {
                    Brep bx =
                        box.ToBrep();

                    if (bx != null)
                        P15CollectBrepBoundaries(
                            bx,
                            curves,
                            tol);
                }

                return;
            }

            if (unwrapped is Polyline)
            {
                Polyline pl = (Polyline)unwrapped;

                if (pl.IsValid)
                {
                    P15AddClosedCurve(
                        new PolylineCurve(pl),
                        curves,
                        tol);
                }

                return;
            }

            if (unwrapped is Line)
            {
                Line ln = (Line)unwrapped;

                if (ln.IsValid)
                {
                    P15AddClosedCurve(
                        new LineCurve(ln),
                        curves,
                        tol);
                }

                return;
            }

            if (unwrapped is Arc)
            {
                Arc arc = (Arc)unwrapped;

                if (arc.IsValid)
                {
                    P15AddClosedCurve(
                        new ArcCurve(arc),
                        curves,
                        tol);
                }

                return;
            }

            if (unwrapped is Ellipse)
            {
                Ellipse el = (Ellipse)unwrapped;

                if (el.IsValid)
                {
                    P15AddClosedCurve(
                        el.ToNurbsCurve(),
                        curves,
                        tol);
                }

                return;
            }

            var brep =
                unwrapped as Brep;

            if (brep != null)
            {
                P15CollectBrepBoundaries(
                    brep,
                    curves,
                    tol);

                return;
            }

            var face =
                unwrapped as BrepFace;

            if (face != null)
            {
                // DuplicateFace(false) gives a one-face brep, whose naked edges are that face's
                // boundary loops.
                Brep fb =
                    face.DuplicateFace(false);

                if (fb != null)
                {
                    P15CollectBrepBoundaries(
                        fb,
                        curves,
                        tol);
                }

                return;
            }

            var surface =
                unwrapped as Surface;

            if (surface != null)
            {
                Brep sb =
                    surface.ToBrep();

                if (sb != null)
                {
                    P15CollectBrepBoundaries(
                        sb,
                        curves,
                        tol);
                }

                return;
            }

            var extrusion =
                unwrapped as Extrusion;

            if (extrusion != null)
            {
                Brep eb =
                    extrusion.ToBrep();

                if (eb != null)
                {
                    P15CollectBrepBoundaries(
                        eb,
                        curves,
                        tol);
                }

                return;
            }

            var mesh =
                unwrapped as Mesh;

            if (mesh != null)
            {
                P15CollectMeshBoundaries(
                    mesh,
                    curves,
                    tol);

                return;
            }

            var gCircle =
                unwrapped as GH_Circle;

            if (gCircle != null)
            {
                Circle c = gCircle.Value;

                if (c.IsValid)
                {
                    P15AddClosedCurve(
                        c.ToNurbsCurve(),
                        curves,
                        tol);
                }

                return;
            }

            var gRectangle =
                unwrapped as GH_Rectangle;

            if (gRectangle != null)
            {
                Rectangle3d r = gRectangle.Value;

                if (r.IsValid)
                {
                    P15AddClosedCurve(
                        r.ToNurbsCurve(),
                        curves,
                        tol);
                }

                return;
            }

            var gBox =
                unwrapped as GH_Box;

            if (gBox != null)
            {
                Box box = gBox.Value;

                if (box.IsValid)
                {
                    Brep bx =
                        box.ToBrep();

                    if (bx != null)
                    {
                        P15CollectBrepBoundaries(
                            bx,
                            curves,
                            tol);
                    }
                }

                return;
            }

            // A goo that survived unwrapping is tried as curve, circle, rectangle, then box; the
            // first cast that works ends the call.
            var gGoo =
                unwrapped as IGH_Goo;

            if (gGoo != null)
            {
                Curve crv;

                if (gGoo.CastTo(out crv) && crv != null && crv.IsValid)
                {
                    P15AddClosedCurve(
                        crv,
                        curves,
                        tol);

                    return;
                }

                Circle circle;

                if (gGoo.CastTo(out circle) && circle.IsValid)
                {
                    P15AddClosedCurve(
                        circle.ToNurbsCurve(),
                        curves,
                        tol);

                    return;
                }

                Rectangle3d rectangle;

                if (gGoo.CastTo(out rectangle) && rectangle.IsValid)
                {
                    P15AddClosedCurve(
                        rectangle.ToNurbsCurve(),
                        curves,
                        tol);

                    return;
                }

                Box gooBox;

                if (gGoo.CastTo(out gooBox) && gooBox.IsValid)
                {
                    Brep bx =
                        gooBox.ToBrep();

                    if (bx != null)
                    {
                        P15CollectBrepBoundaries(
                            bx,
                            curves,
                            tol);
                    }

                    return;
                }
            }

            var en =
                unwrapped as System.Collections.IEnumerable;

            // Strings are enumerable as characters, so they are excluded to avoid recursing into
            // chars.
            if (en != null && !(unwrapped is string))
            {
                foreach (object o in en)
                {
                    P15CollectCurves(
                        o,
                        curves,
                        tol);
                }
            }
        }

        /// <summary>
        /// Same filter as in Execute: copy, try to close within tol, then require closure and a
        /// length above 4 × tol.
        /// </summary>
        private static void P15AddClosedCurve(
            Curve input,
            List<Curve> curves,
            double tol)
        {
            if (input == null || !input.IsValid || curves == null)
                return;

            Curve c = input.DuplicateCurve();
            if (c == null || !c.IsValid)
                return;

            if (!c.IsClosed)
            {
                try { c.MakeClosed(tol); } catch { }
            }

            if (!c.IsClosed)
                return;

            if (c.GetLength() <= tol * 4.0)
                return;

            curves.Add(c);
        }

        /// <summary>
        /// Takes the naked edge loops if there are any; otherwise the outer loop of the face with
        /// the largest area; and only if no face's area can be computed, all edges joined.
        /// </summary>
        private static void P15CollectBrepBoundaries(
            Brep brep,
            List<Curve> curves,
            double tol)
        {
            if (brep == null || !brep.IsValid || curves == null)
                return;

            Curve[] naked = null;

            try
            {
                // Both outer and inner naked edges are taken, so holes in an open brep come
                // through as separate closed curves.
                naked =
                    brep.DuplicateNakedEdgeCurves(
                        true,
                        true);
            }
            catch { naked = null; }

            if (naked != null && naked.Length > 0)
            {
                P15AddJoinedCurves(
                    naked,
                    curves,
                    tol);

                return;
            }

            // Stays −1 when no face duplicate or area can be computed, which sends control to the
            // edge fallback.
            int best = -1;
            double bestArea = -1.0;

            for (int i = 0; i < brep.Faces.Count; i++)
            {
                Brep fb = null;

                try
                {
                    fb =
                        brep.Faces[i].DuplicateFace(false);
                }
                catch { fb = null; }

                if (fb == null || !fb.IsValid)
                    continue;

                AreaMassProperties amp = null;

                try
                {
                    amp =
                        AreaMassProperties.Compute(fb);
                }
                catch { amp = null; }

                if (amp != null && amp.Area > bestArea)
                {
                    bestArea = amp.Area;
                    best = i;
                }
            }

            if (best >= 0)
            {
                BrepFace face =
                    brep.Faces[best];

                for (int i = 0; i < face.Loops.Count; i++)
                {
                    BrepLoop loop =
                        face.Loops[i];

                    if (loop == null)
                        continue;

                    // Inner loops are skipped, so holes of the chosen face are dropped in this
                    // branch.
                    if (loop.LoopType != BrepLoopType.Outer)
                        continue;

                    Curve lc = null;

                    try
                    {
                        lc = loop.To3dCurve();
                    }
                    catch { lc = null; }

                    if (lc == null || !lc.IsValid)
                        continue;

                    P15AddClosedCurve(
                        lc,
                        curves,
                        tol);
                }

                return;
            }

            Curve[] edges = null;

            try
            {
                edges =
                    brep.DuplicateEdgeCurves(
                        true);
            }
            catch { edges = null; }

            if (edges != null && edges.Length > 0)
            {
                P15AddJoinedCurves(
                    edges,
                    curves,
                    tol);
            }
        }

        /// <summary>
        /// Joins with 4 × tol so small gaps between edge pieces close; if joining fails, each input
        /// curve is tried alone and only those already closed or closable within tol are kept.
        /// </summary>
        private static void P15AddJoinedCurves(
            Curve[] input,
            List<Curve> curves,
            double tol)
        {
            if (input == null || input.Length == 0 || curves == null)
                return;

            Curve[] joined = null;

            try
            {
                joined =
                    Curve.JoinCurves(
                        input,
                        tol * 4.0);
            }
            catch { joined = null; }

            if (joined != null && joined.Length > 0)
            {
                for (int i = 0; i < joined.Length; i++)
                {
                    P15AddClosedCurve(
                        joined[i],
                        curves,
                        tol);
                }

                return;
            }

            for (int i = 0; i < input.Length; i++)
            {
                P15AddClosedCurve(
                    input[i],
                    curves,
                    tol);
            }
        }

        /// <summary>
        /// Each naked-edge polyline of the mesh becomes a curve; a closed mesh has none and adds
        /// nothing.
        /// </summary>
        private static void P15CollectMeshBoundaries(
            Mesh mesh,
            List<Curve> curves,
            double tol)
        {
            if (mesh == null || !mesh.IsValid || curves == null)
                return;

            Polyline[] naked = null;

            try
            {
                naked = mesh.GetNakedEdges();
            }
            catch { naked = null; }

            if (naked == null || naked.Length == 0)
                return;

            for (int i = 0; i < naked.Length; i++)
            {
                Polyline pl = naked[i];

                if (!pl.IsValid)
                    continue;

                P15AddClosedCurve(
                    new PolylineCurve(pl),
                    curves,
                    tol);
            }
        }

        /// <summary>
        /// Peels GH_ObjectWrapper and goo layers recursively down to the underlying object;
        /// anything else is returned unchanged.
        /// </summary>
        private static object P15Unwrap(object x)
        {
            if (x == null)
                return null;

            var wrapper =
                x as GH_ObjectWrapper;

            if (wrapper != null)
                return P15Unwrap(wrapper.Value);

            var goo =
                x as IGH_Goo;

            if (goo != null)
            {
                try
                {
                    object script =
                        goo.ScriptVariable();

                    // Recursion stops when ScriptVariable hands back the same object, which would
                    // otherwise loop forever.
                    if (script != null && script != x)
                        return P15Unwrap(script);
                }
                catch { }
            }

            return x;
        }

        /// <summary>
        /// Tries the curve's own plane first and, if that fails, fits a plane to sampled points; it
        /// fails when the fit fails or deviates more than 10 × tol. On failure plane is left as
        /// world XY.
        /// </summary>
        private static bool P15TryCurvePlane(
            Curve c,
            double tol,
            out Plane plane)
        {
            plane = Plane.WorldXY;

            if (c == null || !c.IsValid)
                return false;

            try
            {
                if (c.TryGetPlane(out plane, tol))
                {
                    if (plane.IsValid)
                        return true;
                }
            }
            catch { }

            var pts = new List<Point3d>();
            // 32 samples spread evenly from T0 to T1, both ends included; on a closed curve the
            // first and last points coincide.
            int n = 32;

            double t0 = c.Domain.T0;
            double t1 = c.Domain.T1;

            for (int i = 0; i < n; i++)
            {
                double t =
                    t0 + (t1 - t0) * (i / (double)(n - 1));

                pts.Add(c.PointAt(t));
            }

            Plane fitted;
            double deviation;

            var fit =
                Plane.FitPlaneToPoints(
                    pts,
                    out fitted,
                    out deviation);

            if (fit != PlaneFitResult.Success)
                return false;

            if (deviation > tol * 10.0)
                return false;

            plane = fitted;
            return plane.IsValid;
        }

        /// <summary>
        /// Moves the seam to the point 13.7% of the way through the domain; any exception leaves
        /// the curve as it was.
        /// </summary>
        private static void P15MoveClosedCurveSeam(Curve c)
        {
            if (c == null || !c.IsValid || !c.IsClosed)
                return;

            try
            {
                double moved =
                    c.Domain.ParameterAt(0.137);

                c.ChangeClosedCurveSeam(moved);
            }
            catch { }
        }

        /// <summary>
        /// Clamps a parameter to just inside the domain. Example: domain 0..10 with tol 0.01 gives
        /// eps = max(0.0001, 0.000001) = 0.0001, so t = 0 becomes 0.0001 and t = 10 becomes 9.9999.
        /// </summary>
        private static double P15NormalizeParameterInsideDomain(
            Curve c,
            double t,
            double tol)
        {
            if (c == null)
                return t;

            double a = c.Domain.T0;
            double b = c.Domain.T1;
            double len = b - a;

            if (len <= RhinoMath.ZeroTolerance)
                return t;

            double eps =
                Math.Max(
                    tol * 0.01,
                    len * 0.0000001);

            if (t <= a)
                return a + eps;

            if (t >= b)
                return b - eps;

            return t;
        }

        /// <summary>
        /// Linear scan, so cost grows with the list; values within tolerance of any stored one are
        /// not added.
        /// </summary>
        private static void P15AddUnique(
            List<double> values,
            double value,
            double tolerance)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (Math.Abs(values[i] - value) <= tolerance)
                    return;
            }

            values.Add(value);
        }

        /// <summary>
        /// Touching boxes count as overlapping because only strict separation returns false; an
        /// invalid box never overlaps.
        /// </summary>
        private static bool P15BoxesOverlap(
            BoundingBox a,
            BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid)
                return false;

            if (a.Max.X < b.Min.X) return false;
            if (a.Min.X > b.Max.X) return false;
            if (a.Max.Y < b.Min.Y) return false;
            if (a.Min.Y > b.Max.Y) return false;
            if (a.Max.Z < b.Min.Z) return false;
            if (a.Min.Z > b.Max.Z) return false;

            return true;
        }

        /// <summary>
        /// Uses the active document's absolute tolerance when there is one above zero, otherwise
        /// 0.01.
        /// </summary>
        private static double P15DocTol()
        {
            try
            {
                RhinoDoc d =
                    RhinoDoc.ActiveDoc;

                if (d != null &&
                    d.ModelAbsoluteTolerance > RhinoMath.ZeroTolerance)
                {
                    return d.ModelAbsoluteTolerance;
                }
            }
            catch { }

            return 0.01;
        }

        private static double P15Clamp01(double v)
        {
            if (v < 0.0) return 0.0;
            if (v > 1.0) return 1.0;
            return v;
        }

        /// <summary>
        /// Smoothstep 3t² − 2t³ on the clamped input; 0.25 gives 0.15625, 0.5 gives 0.5 and 0.75
        /// gives 0.84375.
        /// </summary>
        private static double P15Smooth(double t)
        {
            t = P15Clamp01(t);

            return
                t * t *
                (3.0 - 2.0 * t);
        }

        /// <summary>
        /// Not clamped; callers pass t already in 0..1.
        /// </summary>
        private static double P15Lerp(
            double a,
            double b,
            double t)
        {
            return a + (b - a) * t;
        }
    }
}

/*
 * Builds a tiled pattern of quarter-circle arcs inside closed planar boundary curves and returns
 * only the pieces that lie within them. Execute first collects and closes the boundaries. It then
 * maps them from the first boundary's plane onto world XY and lays a square grid over their
 * combined bounding box. Each grid cell gets two quarter arcs, and their orientation comes from a
 * checkerboard mixed with hash-driven flips controlled by Mode. Every arc is split where it
 * crosses the boundaries, spans that pass an even-odd containment test are kept, and the survivors
 * are mapped back to the original plane. Density sets the cell size, and a separate set of helpers
 * turns many Grasshopper and Rhino geometry types into closed boundary curves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace CncPath
{
    /// <summary>
    /// Grasshopper component with one list input of boundary geometry, two numeric inputs that
    /// Execute clamps to 0..1, and one list output of curves; all geometry work happens in static
    /// methods, so nothing is kept between solves.
    /// </summary>
    public class Pattern14 : GH_Component
    {
        /// <summary>
        /// Passes name, nickname, description, category and subcategory to the Grasshopper base;
        /// the last two decide where the component appears in the toolbar.
        /// </summary>
        public Pattern14()
            : base("Pattern14", "P14", "Generates pattern 14 inside closed planar boundaries.",
                   "CNC.Path", "Pattern")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            // Generic access lets any object through, so non-curve geometry can also be passed in
            // and turned into boundaries during collection.
            p.AddGenericParameter("Boundary", "B", "Closed planar boundary curves that limit the generated pattern.", GH_ParamAccess.list);
            // Values outside 0..1 are accepted here and clamped in Execute; at 0 the tile
            // orientations form a pure checkerboard, because neither flip in P14TileType can
            // happen.
            p.AddNumberParameter("Mode", "M", "Pattern variation from 0 to 1.", GH_ParamAccess.item, 0.5);
            // Higher density means smaller cells: 0 gives a cell of 16 percent of the shorter side
            // of the boundaries' combined box, and 1 gives 4.5 percent.
            p.AddNumberParameter("Density", "D", "Pattern density from 0 to 1.", GH_ParamAccess.item, 0.3);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddCurveParameter("Pattern", "P", "Generated pattern curves clipped inside the boundaries.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<object> Boundary = new List<object>();
            double Mode = 0.5; double Density = 0.3;

            // Stops without setting any output when the boundary list cannot be read; if Mode or
            // Density cannot be read, the defaults assigned above stay in use.
            if (!DA.GetDataList(0, Boundary)) return;
            DA.GetData(1, ref Mode); DA.GetData(2, ref Density);

            // Execute returns an empty list rather than null when no usable boundary remains, so
            // the output is always set once input was read.
            var result = Execute(Boundary, Mode, Density);
            DA.SetDataList(0, result);
        }

        /// <summary>
        /// Runs the pipeline in order: collection, closing, flattening, seam move, box
        /// precomputation, grid generation with clipping, and back-transformation. Each stage
        /// returns the empty output list as soon as nothing usable is left.
        /// </summary>
        private static List<Curve> Execute(List<object> Boundary, double Mode, double Density)
        {
            var output = new List<Curve>();
            var result = new List<Curve>();
            var boundaryCurves = new List<Curve>();

            // Tolerance hat Einfluss auf die Klarheit dünner Linien.
            double tol = P14DocTol();
            // Guards against a zero or negative tolerance, which would collapse the length checks,
            // the clipping tolerances and the minimum cell size to zero.
            if (tol <= RhinoMath.ZeroTolerance) tol = 0.01;

            if (Boundary != null)
            {
                // Each input item may add zero or more curves, so the number of boundaries need
                // not match the number of inputs.
                for (int i = 0; i < Boundary.Count; i++)
                    PatternInput.CollectPlanarBoundaries(Boundary[i], boundaryCurves, tol);
            }

            if (boundaryCurves.Count == 0)
                return output;

            // Boundary sofort schließen.
            var closedBoundaries = new List<Curve>();
            for (int i = 0; i < boundaryCurves.Count; i++)
            {
                Curve bc = boundaryCurves[i];
                if (bc == null || !bc.IsValid) continue;

                // Works on a copy, so closing the curve does not change geometry that belongs to
                // the input.
                Curve dc = bc.DuplicateCurve();
                if (dc == null || !dc.IsValid) continue;

                if (!dc.IsClosed)
                {
                    // A curve that cannot be closed within tol, or that throws while closing, is
                    // dropped by the IsClosed check below instead of stopping the solve.
                    try { dc.MakeClosed(tol); } catch { }
                }

                if (dc.IsClosed)
                {
                    // Closed curves no longer than four tolerances are discarded as degenerate;
                    // with tol 0.01 that means any length of 0.04 or less.
                    if (dc.GetLength() > tol * 4.0) closedBoundaries.Add(dc);
                }
            }

            if (closedBoundaries.Count == 0)
                return output;

            // Boundary vorher flach legen, nachher zurück transformieren.
            // Das vermeidet schlechte Überschneidungen / Kontraktionsfehler bei räumlichen Curves.
            Plane flatPlane;
            // Only the first closed boundary defines the working plane, and every other boundary
            // is moved with the same transform. If no plane is found, world XY is used and both
            // transforms are identity.
            if (!P14TryCurvePlane(closedBoundaries[0], tol, out flatPlane))
                flatPlane = Plane.WorldXY;

            // toWorldXY and backToOrig are inverse mappings: the pattern is built at z = 0 in
            // world XY and only moved back at the end.
            Transform toWorldXY = Transform.PlaneToPlane(flatPlane, Plane.WorldXY);
            Transform backToOrig = Transform.PlaneToPlane(Plane.WorldXY, flatPlane);

            List<Curve> flatBoundaries = new List<Curve>();
            for (int i = 0; i < closedBoundaries.Count; i++)
            {
                Curve c = closedBoundaries[i].DuplicateCurve();
                if (c == null || !c.IsValid) continue;

                c.Transform(toWorldXY);

                if (c != null && c.IsValid)
                {
                    // Closing is tried again after the transform, and a curve that is still open
                    // is left out.
                    if (!c.IsClosed)
                    {
                        try { c.MakeClosed(tol); } catch { }
                    }

                    if (c.IsClosed)
                    {
                        // Wichtig: auf einer geschlossenen Curve ist t=0 identisch mit t=1 am Startpunkt.
                        // Wir rotieren den Seam deshalb zuerst an eine interne Stelle.
                        P14MoveClosedCurveSeam(c);
                        flatBoundaries.Add(c);
                    }
                }
            }

            if (flatBoundaries.Count == 0)
                return output;

            // BoundaryItem vorrechnen. Er enthaelt Curve und Box.
            var boundaries = new List<BoundaryItem>();
            for (int i = 0; i < flatBoundaries.Count; i++)
            {
                // BoundaryItem stores each curve with a slightly inflated box, so later overlap
                // and containment checks can skip distant boundaries cheaply.
                var b = new BoundaryItem(flatBoundaries[i], tol);
                if (b.Box.IsValid) boundaries.Add(b);
            }

            if (boundaries.Count == 0)
                return output;

            BoundingBox all = BoundingBox.Empty;
            // Unions all boundary boxes into one box, which sets the grid extent and culls cells
            // and arcs that cannot reach any boundary.
            for (int i = 0; i < boundaries.Count; i++)
            {
                BoundingBox b = boundaries[i].Box;
                if (b.IsValid)
                {
                    // BoundingBox.Empty is invalid, so the first valid box is copied rather than
                    // unioned.
                    if (!all.IsValid) all = b;
                    else all.Union(b);
                }
            }

            if (!all.IsValid) return output;

            // The shorter side drives the cell size, so a long narrow region still gets several
            // cells across its width; a box thinner than tol gives no pattern.
            double size = Math.Min(all.Max.X - all.Min.X, all.Max.Y - all.Min.Y);
            if (size <= tol) return output;

            Mode = P14Clamp01(Mode);
            Density = P14Clamp01(Density);

            // Example: a shorter side of 100 with Density 0.3 gives 16 + (4.5 - 16) * 0.3 = 12.55.
            // The floor of 20 tolerances (0.2 for tol 0.01) only applies to very small regions.
            double cell = P14Lerp(size * 0.16, size * 0.045, Density);
            if (cell < tol * 20.0) cell = tol * 20.0;

            // A radius of half a cell makes each quarter arc run between the midpoints of two
            // adjacent cell edges. Both tile types touch all four edge midpoints, so arcs in
            // neighbouring cells always meet end to end.
            double r = cell * 0.5;

            // The grid starts three cells outside the combined box on every side, so arcs near the
            // border are generated and then clipped instead of leaving a gap along the boundary.
            double x0 = all.Min.X - cell * 3.0;
            double y0 = all.Min.Y - cell * 3.0;
            double x1 = all.Max.X + cell * 3.0;
            double y1 = all.Max.Y + cell * 3.0;

            // Example: a 100-wide box with cell 12.55 spans 100 + 6 * 12.55 = 175.3, so cols =
            // ceil(13.97) = 14; at least two rows and two columns are always made.
            int cols = Math.Max(2, (int)Math.Ceiling((x1 - x0) / cell));
            int rows = Math.Max(2, (int)Math.Ceiling((y1 - y0) / cell));

            for (int j = 0; j < rows; j++)
            {
                double y = y0 + j * cell;

                for (int i = 0; i < cols; i++)
                {
                    double x = x0 + i * cell;

                    // The test box reaches one cell beyond the tile on each side and covers only z
                    // within plus or minus tol, which matches the flattened boundaries near z = 0.
                    // It only culls whole tiles far from every boundary.
                    BoundingBox cellBox = new BoundingBox(
                        new Point3d(x - cell, y - cell, -tol),
                        new Point3d(x + cell * 2.0, y + cell * 2.0, tol));

                    if (!P14BoxOverlap(cellBox, all)) continue;

                    // Tile type depends only on the grid indices and Mode, so the same inputs
                    // always give the same pattern.
                    int type = P14TileType(i, j, Mode);

                    if (type == 0)
                    {
                        // Type 0 pairs the lower-left corner arc (bottom and left edge midpoints)
                        // with the upper-right corner arc (top and right edge midpoints).
                        P14AddQuarterArcExact(new Point3d(x, y, 0), r, 0, 90, boundaries, all, output, tol, cell);
                        P14AddQuarterArcExact(new Point3d(x + cell, y + cell, 0), r, 180, 270, boundaries, all, output, tol, cell);
                    }
                    else
                    {
                        // Type 1 uses the other diagonal: the upper-left corner arc (left and top
                        // midpoints) and the lower-right corner arc (bottom and right midpoints).
                        P14AddQuarterArcExact(new Point3d(x, y + cell, 0), r, 270, 360, boundaries, all, output, tol, cell);
                        P14AddQuarterArcExact(new Point3d(x + cell, y, 0), r, 90, 180, boundaries, all, output, tol, cell);
                    }
                }
            }
            // Pfade zurück in die ursprüngliche Boundary-Ebene transformieren.
            for (int i = 0; i < output.Count; i++)
            {
                // Curves in output are transformed in place, so output and result end up holding
                // the same curve objects.
                Curve c = output[i];
                if (c == null || !c.IsValid) continue;

                double len = 0.0;
                try { len = c.GetLength(); }
                catch { continue; }

                // Skips pieces shorter than one percent of a cell, as well as any curve whose
                // length cannot be computed.
                if (len < cell * 0.01) continue;

                c.Transform(backToOrig);
                result.Add(c);
            }

            return result;
        }

        /// <summary>
        /// Starts from a checkerboard by index parity and flips it when a per-cell hash falls below
        /// 0.82 * mode. Above Mode 0.45 it may flip even columns again, using a hash shared by each
        /// 2 by 2 block. Example: Mode 0.5 gives th = 0.41, and the second flip needs rnd2 &lt;
        /// 0.035; Mode 1 gives th = 0.82 and rnd2 &lt; 0.385.
        /// </summary>
        private static int P14TileType(int i, int j, double mode)
        {
            int checker = P14Mod(i + j, 2);
            double rnd = P14Hash01(i, j, 17);
            double th = P14Lerp(0.0, 0.82, mode);

            int type = checker;
            if (rnd < th) type = 1 - type;

            // Zusätzliche Variation erst ab höherem Mode.
            double rnd2 = P14Hash01(i / 2, j / 2, 91);
            if (mode > 0.45 && rnd2 < (mode - 0.45) * 0.7 && P14Mod(i, 2) == 0)
                type = 1 - type;

            return type;
        }

        /// <summary>
        /// Builds a quarter arc on a circle of the given radius around center, with angles in
        /// degrees counter-clockwise from the x axis. The arc is skipped when its square around the
        /// center misses the combined boundary box; otherwise it goes to the clipper.
        /// </summary>
        private static void P14AddQuarterArcExact(
            Point3d center,
            double radius,
            double a0,
            double a1,
            List<BoundaryItem> boundaries,
            BoundingBox boundaryBox,
            List<Curve> raw,
            double tol,
            double cell)
        {
            double r0 = a0 * Math.PI / 180.0;
            double r1 = a1 * Math.PI / 180.0;
            double mid = (r0 + r1) * 0.5;

            Point3d p0 = P14ArcPoint(center, radius, r0);
            Point3d pm = P14ArcPoint(center, radius, mid);
            Point3d p1 = P14ArcPoint(center, radius, r1);

            BoundingBox approx = new BoundingBox(
                new Point3d(center.X - radius, center.Y - radius, -tol),
                new Point3d(center.X + radius, center.Y + radius, tol));

            if (!P14BoxOverlap(approx, boundaryBox)) return;

            // The start, middle and end points fix the arc's direction; for example 0, 45 and 90
            // degrees give an arc that runs from a0 to a1.
            Arc arc = new Arc(p0, pm, p1);
            if (!arc.IsValid) return;

            Curve ac = new ArcCurve(arc);

            P14ClipCurveExactlyInside(ac, boundaries, raw, tol, cell);
        }

        /// <summary>
        /// Cuts a copy of curve at every crossing with each boundary whose box it touches, then
        /// keeps each span whose midpoint lies inside the region. The domain endpoints are
        /// included, so a curve that crosses nothing forms one span, kept or dropped whole. An
        /// overlap contributes both of its end parameters.
        /// </summary>
        private static void P14ClipCurveExactlyInside(
            Curve curve,
            List<BoundaryItem> boundaries,
            List<Curve> raw,
            double tol,
            double cell)
        {
            if (curve == null || !curve.IsValid) return;
            if (boundaries == null || boundaries.Count == 0) return;

            Curve c = curve.DuplicateCurve();
            if (c == null || !c.IsValid) return;

            BoundingBox curveBox = c.GetBoundingBox(true);
            if (!curveBox.IsValid) return;

            // Inflating by 2 tol matches the boundary box inflation, so curves that nearly touch a
            // boundary still reach the exact intersection test.
            curveBox.Inflate(tol * 2.0);

            List<double> cutDomainParams = new List<double>();

            // Wichtig: echte Domain-Grenzen nehmen, nicht 0..1.
            Interval dom = c.Domain;
            cutDomainParams.Add(dom.T0);
            cutDomainParams.Add(dom.T1);

            for (int bi = 0; bi < boundaries.Count; bi++)
            {
                BoundaryItem b = boundaries[bi];
                if (b == null || b.Curve == null || !b.Curve.IsValid) continue;
                if (!P14BoxOverlap(curveBox, b.Box)) continue;

                CurveIntersections ci = Intersection.CurveCurve(c, b.Curve, tol, tol);
                if (ci == null || ci.Count == 0) continue;

                for (int i = 0; i < ci.Count; i++)
                {
                    if (ci[i] == null) continue;

                    if (ci[i].IsPoint)
                    {
                        // Hits at or beyond a domain end are pulled just inside. The very short
                        // span this can leave next to the endpoint is removed by the duplicate,
                        // span-width or length checks below.
                        double t = P14NormalizeParameterInsideDomain(c, ci[i].ParameterA, tol);
                        P14AddUnique(cutDomainParams, t, tol * 0.01);
                    }
                    else if (ci[i].IsOverlap)
                    {
                        double t0 = P14NormalizeParameterInsideDomain(c, ci[i].OverlapA.T0, tol);
                        double t1 = P14NormalizeParameterInsideDomain(c, ci[i].OverlapA.T1, tol);

                        P14AddUnique(cutDomainParams, t0, tol * 0.01);
                        P14AddUnique(cutDomainParams, t1, tol * 0.01);
                    }
                }
            }

            // Consecutive sorted values bound the spans tested below; with tol 0.01, values closer
            // than 0.0001 count as one.
            cutDomainParams.Sort();

            List<double> ts = new List<double>();
            for (int i = 0; i < cutDomainParams.Count; i++)
                P14AddUnique(ts, cutDomainParams[i], tol * 0.01);

            for (int i = 0; i < ts.Count - 1; i++)
            {
                double a = ts[i];
                double b = ts[i + 1];

                // Spans whose ends lie within tol * 0.01 of each other are too short to trim and
                // are skipped.
                if (Math.Abs(b - a) <= tol * 0.01) continue;

                double mid = (a + b) * 0.5;

                // Every crossing that was found is a span end, so a single midpoint test
                // classifies the whole span.
                bool inside = P14InsideRegion(c.PointAt(mid), boundaries, tol);
                if (!inside) continue;

                Curve trimmed = null;
try
{
    // Trim failures are caught, so one bad span does not stop the remaining spans.
    trimmed = c.Trim(a, b);
}
catch
{
    trimmed = null;
}

if (trimmed == null || !trimmed.IsValid) continue;

double len = 0.0;
try { len = trimmed.GetLength(); }
catch { continue; }

// Pieces under one percent of a cell are dropped as slivers; for a 12.55 cell that is anything
// under 0.1255.
if (len < cell * 0.01) continue;

raw.Add(trimmed);
            }
        }

        /// <summary>
        /// Returns the point at angle a, in radians, on a circle in world XY; z is forced to 0
        /// whatever center.Z holds.
        /// </summary>
        private static Point3d P14ArcPoint(Point3d center, double radius, double a)
        {
            return new Point3d(
                center.X + Math.Cos(a) * radius,
                center.Y + Math.Sin(a) * radius,
                0.0);
        }

        /// <summary>
        /// Counts how many boundaries contain the point, skipping boundaries whose box widened by
        /// tol excludes it. A point lying on any boundary within tol returns true at once.
        /// </summary>
        private static bool P14InsideRegion(Point3d p, List<BoundaryItem> boundaries, double tol)
        {
            int containedCount = 0;

            for (int i = 0; i < boundaries.Count; i++)
            {
                BoundaryItem b = boundaries[i];
                if (b == null || b.Curve == null || !b.Curve.IsValid) continue;

                if (b.Box.IsValid)
                {
                    if (p.X < b.Box.Min.X - tol) continue;
                    if (p.X > b.Box.Max.X + tol) continue;
                    if (p.Y < b.Box.Min.Y - tol) continue;
                    if (p.Y > b.Box.Max.Y + tol) continue;
                }

                // Containment is tested in world XY, which matches the flattened boundaries.
                PointContainment pc = b.Curve.Contains(p, Plane.WorldXY, tol);

                if (pc == PointContainment.Coincident)
                    return true;

                if (pc == PointContainment.Inside)
                    containedCount++;
            }

            // An odd count means inside: one containing boundary gives 1, while an outer boundary
            // plus a nested one gives 2, so nested curves act as holes.
            return (containedCount % 2) == 1;
        }

/// <summary>
/// Treats boxes that only touch as overlapping and returns false if either box is invalid. Z is
/// compared too, so both boxes must reach near z = 0.
/// </summary>
private static bool P14BoxOverlap(BoundingBox a, BoundingBox b)
{
    if (!a.IsValid || !b.IsValid) return false;
    if (a.Max.X < b.Min.X) return false;
    if (a.Min.X > b.Max.X) return false;
    if (a.Max.Y < b.Min.Y) return false;
    if (a.Min.Y > b.Max.Y) return false;
    if (a.Max.Z < b.Min.Z) return false;
    if (a.Min.Z > b.Max.Z) return false;

    return true;
}

        /// <summary>
        /// Turns one input object into closed boundary curves by unwrapping Grasshopper containers
        /// and then checking types in a fixed order. The order is: curves, simple Rhino shapes,
        /// breps and brep-like geometry, meshes, Grasshopper goo types, goo casts, and finally any
        /// non-string sequence, whose elements are collected recursively. The first matching branch
        /// returns.
        /// </summary>
        private static void P14CollectCurves(object x, List<Curve> curves, double tol)
        {
            if (x == null || curves == null) return;

            object o = P14Unwrap(x);
            if (o == null) return;

            Curve c = o as Curve;
            if (c != null)
            {
                P14AddClosedCurve(c, curves, tol);
                return;
            }

            if (o is Circle)
            {
                Circle cir = (Circle)o;
                if (cir.IsValid) P14AddClosedCurve(cir.ToNurbsCurve(), curves, tol);
                return;
            }

            if (o is Rectangle3d)
            {
                Rectangle3d rec = (Rectangle3d)o;
                if (rec.IsValid) P14AddClosedCurve(rec.ToNurbsCurve(), curves, tol);
                return;
            }

            if (o is Box)
            {
                Box box = (Box)o;
                if (box.IsValid)
                {
                    // A solid box has no naked edges, so its boundary comes from the largest-face
                    // fallback in P14CollectBrepBoundaries.
                    Brep b = box.ToBrep();
                    if (b != null) P14CollectBrepBoundaries(b, curves, tol);
                }
                return;
            }

            if (o is Polyline)
            {
                Polyline pl = (Polyline)o;
                if (pl.IsValid)
                    P14AddClosedCurve(new PolylineCurve(pl), curves, tol);
                return;
            }

            if (o is Line)
            {
                Line ln = (Line)o;
                // A line or open arc is only added if MakeClosed can close it within tol;
                // otherwise P14AddClosedCurve drops it.
                if (ln.IsValid)
                    P14AddClosedCurve(new LineCurve(ln), curves, tol);
                return;
            }

            if (o is Arc)
            {
                Arc arc = (Arc)o;
                if (arc.IsValid)
                    P14AddClosedCurve(new ArcCurve(arc), curves, tol);
                return;
            }

            if (o is Ellipse)
            {
                Ellipse el = (Ellipse)o;
                if (el.IsValid) P14AddClosedCurve(el.ToNurbsCurve(), curves, tol);
                return;
            }

            Brep brep = o as Brep;
            if (brep != null)
            {
                P14CollectBrepBoundaries(brep, curves, tol);
                return;
            }

            BrepFace face = o as BrepFace;
            if (face != null)
            {
                // The face is copied into its own brep, so that brep's naked edges are the face's
                // own boundary.
                Brep fb = face.DuplicateFace(false);
                if (fb != null) P14CollectBrepBoundaries(fb, curves, tol);
                return;
            }

            Surface surf = o as Surface;
            if (surf != null)
            {
                Brep sb = surf.ToBrep();
                if (sb != null) P14CollectBrepBoundaries(sb, curves, tol);
                return;
            }

            Extrusion ext = o as Extrusion;
            if (ext != null)
            {
                Brep eb = ext.ToBrep();
                if (eb != null) P14CollectBrepBoundaries(eb, curves, tol);
                return;
            }

            Mesh mesh = o as Mesh;
            if (mesh != null)
            {
                P14CollectMeshBoundaries(mesh, curves, tol);
                return;
            }

            // Grasshopper Goo Fallbacks.
            // Manche Goo-Objekte lassen sich nicht sauber ueber normale C#-if-Casts erkennen,
            // kommen aber ueber CastTo<Curve>() oder CastTo<Circle>() / CastTo<Rectangle3d>() doch.
            GH_Circle ghCircle = o as GH_Circle;
            if (ghCircle != null)
            {
                Circle cir = ghCircle.Value;
                if (cir.IsValid) P14AddClosedCurve(cir.ToNurbsCurve(), curves, tol);
                return;
            }

            GH_Rectangle ghRect = o as GH_Rectangle;
            if (ghRect != null)
            {
                Rectangle3d rec = ghRect.Value;
                if (rec.IsValid) P14AddClosedCurve(rec.ToNurbsCurve(), curves, tol);
                return;
            }

            GH_Box ghBox = o as GH_Box;
            if (ghBox != null)
            {
                Box box = ghBox.Value;
                if (box.IsValid)
                {
                    Brep b = box.ToBrep();
                    if (b != null) P14CollectBrepBoundaries(b, curves, tol);
                }
                return;
            }

            IGH_Goo goo = o as IGH_Goo;
            if (goo != null)
            {
                Curve castCurve;
                // Casts are tried in order and stop at the first one that yields valid geometry; a
                // cast that succeeds but gives invalid geometry falls through to the next cast.
                if (goo.CastTo(out castCurve))
                {
                    if (castCurve != null && castCurve.IsValid)
                    {
                        P14AddClosedCurve(castCurve, curves, tol);
                        return;
                    }
                }

                Circle castCircle;
                if (goo.CastTo(out castCircle))
                {
                    if (castCircle.IsValid)
                    {
                        P14AddClosedCurve(castCircle.ToNurbsCurve(), curves, tol);
                        return;
                    }
                }

                Rectangle3d castRect;
                if (goo.CastTo(out castRect))
                {
                    if (castRect.IsValid)
                    {
                        P14AddClosedCurve(castRect.ToNurbsCurve(), curves, tol);
                        return;
                    }
                }

                Box castBox;
                if (goo.CastTo(out castBox))
                {
                    if (castBox.IsValid)
                    {
                        Brep b = castBox.ToBrep();
                        if (b != null) P14CollectBrepBoundaries(b, curves, tol);
                        return;
                    }
                }
            }

            System.Collections.IEnumerable enumerable = o as System.Collections.IEnumerable;
            // Strings are excluded because enumerating them would yield single characters.
            if (enumerable != null && !(o is string))
            {
                foreach (object e in enumerable)
                    P14CollectCurves(e, curves, tol);
            }
        }

        /// <summary>
        /// Adds a closed copy of input, closing it within tol when needed. Curves that stay open,
        /// or that are no longer than four tolerances, are rejected, and the caller's curve is left
        /// unchanged.
        /// </summary>
        private static void P14AddClosedCurve(Curve input, List<Curve> curves, double tol)
        {
            if (input == null || !input.IsValid || curves == null) return;

            Curve c = input.DuplicateCurve();
            if (c == null || !c.IsValid) return;

            if (!c.IsClosed)
            {
                try { c.MakeClosed(tol); }
                catch { }
            }

            if (!c.IsClosed) return;
            if (c.GetLength() <= tol * 4.0) return;

            curves.Add(c);
        }

        /// <summary>
        /// Prefers naked edges joined into loops. If there are none, it takes the outer loops of
        /// the face with the largest area, and a face that only ties the best area keeps the
        /// earlier face. All edges are used only when no face area can be computed.
        /// </summary>
        private static void P14CollectBrepBoundaries(Brep brep, List<Curve> curves, double tol)
        {
            if (brep == null || !brep.IsValid || curves == null) return;

            // Bevorzugt echte Flächenkanten.
            Curve[] edges = null;
            try { edges = brep.DuplicateNakedEdgeCurves(true, true); }
            catch { edges = null; }

            if (edges != null && edges.Length > 0)
            {
                // Returns after joining even if none of the joined curves closes, so the fallbacks
                // are not tried in that case.
                P14AddJoinedCurves(edges, curves, tol);
                return;
            }

            // Fallback: größte Fläche und deren äußere Loops.
            int best = -1;
            double bestArea = -1.0;

            for (int i = 0; i < brep.Faces.Count; i++)
            {
                Brep fb = null;
                try { fb = brep.Faces[i].DuplicateFace(false); }
                catch { fb = null; }

                if (fb == null || !fb.IsValid) continue;

                AreaMassProperties amp = null;
                try { amp = AreaMassProperties.Compute(fb); }
                catch { amp = null; }

                if (amp != null && amp.Area > bestArea)
                {
                    bestArea = amp.Area;
                    best = i;
                }
            }

            if (best >= 0)
            {
                BrepFace f = brep.Faces[best];

                for (int i = 0; i < f.Loops.Count; i++)
                {
                    BrepLoop loop = f.Loops[i];
                    if (loop == null) continue;

                    // Inner loops are skipped, so holes in the largest face are not returned as
                    // boundaries.
                    if (loop.LoopType != BrepLoopType.Outer)
                        continue;

                    Curve lc = null;
                    try { lc = loop.To3dCurve(); }
                    catch { lc = null; }

                    if (lc != null && lc.IsValid)
                        P14AddClosedCurve(lc, curves, tol);
                }

                return;
            }

            // Letzter Fallback: alle Brep-Kanten.
            Curve[] all = null;
            try { all = brep.DuplicateEdgeCurves(true); }
            catch { all = null; }

            if (all != null && all.Length > 0)
                P14AddJoinedCurves(all, curves, tol);
        }

        /// <summary>
        /// Joins with four times tol; if joining yields nothing, each input curve is tried alone,
        /// and only curves that are closed or can be closed survive.
        /// </summary>
        private static void P14AddJoinedCurves(Curve[] input, List<Curve> curves, double tol)
        {
            if (input == null || input.Length == 0 || curves == null) return;

            Curve[] joined = null;
            try { joined = Curve.JoinCurves(input, tol * 4.0); }
            catch { joined = null; }

            if (joined != null && joined.Length > 0)
            {
                for (int i = 0; i < joined.Length; i++)
                    P14AddClosedCurve(joined[i], curves, tol);
                return;
            }

            for (int i = 0; i < input.Length; i++)
                P14AddClosedCurve(input[i], curves, tol);
        }

        /// <summary>
        /// Uses naked mesh edges as boundaries; a closed mesh has none and adds nothing.
        /// </summary>
        private static void P14CollectMeshBoundaries(Mesh mesh, List<Curve> curves, double tol)
        {
            if (mesh == null || !mesh.IsValid || curves == null) return;

            Polyline[] edges = null;
            try { edges = mesh.GetNakedEdges(); }
            catch { edges = null; }

            if (edges == null || edges.Length == 0)
                return;

            for (int i = 0; i < edges.Length; i++)
            {
                Polyline pl = edges[i];
                if (pl == null || !pl.IsValid) continue;

                PolylineCurve pc = new PolylineCurve(pl);
                P14AddClosedCurve(pc, curves, tol);
            }
        }

        /// <summary>
        /// Peels wrappers recursively: an object wrapper yields its value, and goo yields its
        /// script variable until the result is not goo or is the same object. If ScriptVariable
        /// throws, the goo is returned as is, so the typed goo branches can still match it.
        /// </summary>
        private static object P14Unwrap(object x)
        {
            if (x == null)
                return null;

            GH_ObjectWrapper wrapper = x as GH_ObjectWrapper;
            if (wrapper != null)
                return P14Unwrap(wrapper.Value);

            IGH_Goo goo = x as IGH_Goo;
            if (goo != null)
            {
                try
                {
                    object sv = goo.ScriptVariable();
                    if (sv != null && !object.ReferenceEquals(sv, x))
                        return P14Unwrap(sv);
                }
                catch
                {
                }
            }

            return x;
        }


        /// <summary>
        /// Pairs a boundary curve with its bounding box inflated by 2 tol; an invalid box stays
        /// uninflated, and Execute drops such items.
        /// </summary>
        private class BoundaryItem
        {
            public Curve Curve;
            public BoundingBox Box;

            public BoundaryItem(Curve curve, double tol)
            {
                Curve = curve;
                Box = curve.GetBoundingBox(true);
                if (Box.IsValid) Box.Inflate(tol * 2.0);
            }
        }

        /// <summary>
        /// First asks the curve for its own plane. Failing that, it fits a plane to 32 evenly
        /// spaced samples and accepts the fit only when no sample lies more than 10 tol away.
        /// </summary>
        private static bool P14TryCurvePlane(Curve c, double tol, out Plane plane)
{
    plane = Plane.WorldXY;
    if (c == null || !c.IsValid) return false;

    try
    {
        if (c.TryGetPlane(out plane, tol))
        {
            if (plane.IsValid) return true;
        }
    }
    catch
    {
    }

    List<Point3d> pts = new List<Point3d>();
    int n = 32;
    double t0 = c.Domain.T0;
    double t1 = c.Domain.T1;

    for (int i = 0; i < n; i++)
    {
        // Example: i = 0 gives t0 and i = 31 gives t1, so on a closed curve the start point is
        // sampled twice.
        double t = t0 + (t1 - t0) * (i / (double)(n - 1));
        pts.Add(c.PointAt(t));
    }

    Plane fit;
    double maxDev;

    PlaneFitResult result = Plane.FitPlaneToPoints(pts, out fit, out maxDev);
    if (result != PlaneFitResult.Success) return false;
    if (maxDev > tol * 10.0) return false;

    plane = fit;
    return plane.IsValid;
}

/// <summary>
/// Example: a domain of 0..1 with tol 0.01 gives eps = max(0.0001, 0.0000001) = 0.0001, so t = 0
/// becomes 0.0001 and t = 1 becomes 0.9999.
/// </summary>
private static double P14NormalizeParameterInsideDomain(Curve c, double t, double tol)
{
    if (c == null) return t;

    double t0 = c.Domain.T0;
    double t1 = c.Domain.T1;
    double len = t1 - t0;

    // Bei fast leerer Domain den Parameter unveraendert lassen.
    if (len <= RhinoMath.ZeroTolerance)
        return t;

    double eps = Math.Max(tol * 0.01, len * 1e-7);

    if (t <= t0) return t0 + eps;
    if (t >= t1) return t1 - eps;

    return t;
}

private static void P14MoveClosedCurveSeam(Curve c)
{
    if (c == null || !c.IsValid || !c.IsClosed) return;

    try
    {
        // ParameterAt turns the fraction 0.137 into a real parameter, so the move works on any
        // domain, not only 0..1.
        double p = c.Domain.ParameterAt(0.137);
        c.ChangeClosedCurveSeam(p);
    }
    catch
    {
        // Wenn Seam-Move nicht geht, lieber die Original-Curve behalten.
    }
}

/// <summary>
/// Keeps the first of any values that lie within tolerance of each other, so insertion order
/// decides which value survives.
/// </summary>
private static void P14AddUnique(List<double> values, double value, double tolerance)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (Math.Abs(values[i] - value) <= tolerance)
                    return;
            }

            values.Add(value);
        }

/// <summary>
/// Returns the fractional part of a scaled sine of a weighted sum of the inputs. The result is a
/// value in [0, 1) that is fixed for each combination of x, y and seed.
/// </summary>
private static double P14Hash01(int x, int y, int seed)
{
    unchecked
    {
        double h = Math.Sin(x * 127.1 + y * 311.7 + seed * 74.7) * 43758.5453123;
        return h - Math.Floor(h);
    }
}

/// <summary>
/// Keeps the result in 0..b-1 for negative a, where C# % returns a negative remainder; for example,
/// -3 mod 2 gives 1.
/// </summary>
private static int P14Mod(int a, int b)
{
    int r = a % b;
    if (r < 0) r += b;
    return r;
}

/// <summary>
/// Reads the active Rhino document's absolute tolerance. It falls back to 0.01 when there is no
/// document, when the tolerance is not positive, or when reading it throws.
/// </summary>
private static double P14DocTol()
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

    return 0.01;
}

        private static double P14Clamp01(double x)
        {
            if (x < 0.0) return 0.0;
            if (x > 1.0) return 1.0;
            return x;
        }

        /// <summary>
        /// t = 0 returns a and t = 1 returns b; callers pass clamped values, so the results stay
        /// between a and b.
        /// </summary>
        private static double P14Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        protected override Bitmap Icon => IconLoader.Load(GetType());

        /// <summary>
        /// Grasshopper identifies saved component instances by this GUID, so it must stay unchanged
        /// for existing definitions to load this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("EE4AB621-90C4-43AF-8D84-BC70644CC41C");
    }
}

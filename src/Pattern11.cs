/*
 * Turns boundary geometry into a pattern of circle arcs clipped to the region the boundaries
 * enclose, for a Grasshopper component. SolveInstance reads the inputs and passes them to Execute.
 * Execute collects closed planar boundary curves through PatternInput.CollectPlanarBoundaries and
 * maps every boundary into world XY using the plane of the first one. It then lays a centered,
 * odd-sized square grid of equal circles over their combined bounding box and cuts each circle at
 * its boundary crossings, keeping only the pieces that lie inside by even-odd containment. The
 * kept pieces are mapped back to the original plane. The P11Collect and P11Add helpers convert
 * many geometry and Grasshopper wrapper types into closed curves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace CncPath
{
    public class Pattern11 : GH_Component
    {
        public Pattern11()
            : base(
                "Pattern11",
                "P11",
                "Generates centered clipped circle pattern inside closed planar boundaries.",
                "CNC.Path",
                "Pattern"
            )
        { }

        /// <summary>
        /// Boundary uses list access so several curves can combine into one region, where nested
        /// boundaries become holes. Density and Mode are single numbers that Execute clamps to
        /// 0..1.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddGenericParameter("Boundary", "B", "Closed planar boundary. Supports Curve, Circle, Rectangle, Box, Brep, Surface, Mesh, Polyline, Line, Arc and Ellipse.", GH_ParamAccess.list);
            p.AddNumberParameter("Density", "D", "Pattern density from 0 to 1.", GH_ParamAccess.item, 0.3);
            p.AddNumberParameter("Mode", "M", "Circle radius variation from 0 to 1.", GH_ParamAccess.item, 0.5);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Generated pattern curves clipped inside the boundaries.", GH_ParamAccess.list);
        }

        /// <summary>
        /// When the boundary list can't be read, the method returns without setting any output.
        /// Density and Mode keep their defaults of 0.3 and 0.5 when their inputs give no value.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<object> Boundary = new List<object>();
            double Density = 0.3;
            double Mode = 0.5;

            if (!DA.GetDataList(0, Boundary)) return;
            DA.GetData(1, ref Density);
            DA.GetData(2, ref Mode);

            var Curves = Execute(Boundary, Density, Mode);
            DA.SetDataList(0, Curves);
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load(GetType());

        public override Guid ComponentGuid => new Guid("6AB889E8-A826-4A46-899D-2E5199C15E43");

        /// <summary>
        /// Runs the whole pipeline and returns an empty list as soon as any stage leaves nothing
        /// usable: no boundaries, no closed curves, no plane, an invalid or degenerate box, or a
        /// cell or radius at or below tolerance.
        /// </summary>
        private static List<Curve> Execute(List<object> Boundary, double Density, double Mode)
        {
            List<Curve> resultCurves = new List<Curve>();

            List<Curve> rawCurves = new List<Curve>();
            PatternInput.CollectPlanarBoundaries(Boundary, rawCurves, P11DocTol());

            if (rawCurves.Count == 0)
                return resultCurves;

            double tol = P11DocTol();
            if (tol <= RhinoMath.ZeroTolerance)
                tol = 0.001;

            List<Curve> closedCurves = new List<Curve>();

            // Filters the raw input into closed copies. An open curve gets one MakeClosed attempt,
            // and any exception it throws is swallowed. A curve still open afterwards, or no
            // longer than four tolerances (0.004 at tol 0.001), is dropped.
            for (int i = 0; i < rawCurves.Count; i++)
            {
                Curve src = rawCurves[i];
                if (src == null || !src.IsValid)
                    continue;

                Curve c = src.DuplicateCurve();
                if (c == null || !c.IsValid)
                    continue;

                if (!c.IsClosed)
                {
                    try
                    {
                        c.MakeClosed(tol);
                    }
                    catch
                    {
                    }
                }

                if (!c.IsClosed)
                    continue;

                if (c.GetLength() <= tol * 4.0)
                    continue;

                closedCurves.Add(c);
            }

            if (closedCurves.Count == 0)
                return resultCurves;

            // Mode passes through a smoothstep, so radius changes slowly near 0 and 1. For
            // example, 0.25 becomes 0.15625 and 0.5 stays 0.5.
            double density = P11Clamp01(Density);
            double modeSmooth = P11SmoothStep01(P11Clamp01(Mode));

            // The plane of the first closed curve alone defines the working frame. Every boundary
            // is mapped with the same toPlane transform, so the grid and the containment tests all
            // run in world XY coordinates.
            Plane basePlane;
            if (!P11TryCurvePlane(closedCurves[0], tol, out basePlane))
                return resultCurves;

            Transform toPlane = Transform.PlaneToPlane(basePlane, Plane.WorldXY);
            Transform toWorld = Transform.PlaneToPlane(Plane.WorldXY, basePlane);

            List<Curve> boundariesXY = new List<Curve>();

            for (int i = 0; i < closedCurves.Count; i++)
            {
                Curve c = closedCurves[i].DuplicateCurve();
                if (c == null || !c.IsValid)
                    continue;

                if (!c.IsClosed)
                {
                    try
                    {
                        c.MakeClosed(tol);
                    }
                    catch
                    {
                    }
                }

                if (!c.IsClosed)
                    continue;

                // The curve is transformed in place, so the copy made above protects closedCurves
                // from being changed.
                c.Transform(toPlane);

                if (c == null || !c.IsValid || !c.IsClosed)
                    continue;

                P11MoveClosedCurveSeam(c);

                boundariesXY.Add(c);
            }

            if (boundariesXY.Count == 0)
                return resultCurves;

            // Each BoundaryItem keeps a bounding box inflated by 2·tol. Items whose box is invalid
            // are dropped here, so later code can rely on the item boxes.
            List<BoundaryItem> boundaryItems = new List<BoundaryItem>();

            for (int i = 0; i < boundariesXY.Count; i++)
            {
                BoundaryItem item = new BoundaryItem(boundariesXY[i], tol);
                if (item.Box.IsValid)
                    boundaryItems.Add(item);
            }

            if (boundaryItems.Count == 0)
                return resultCurves;

            // bb starts empty. The first valid box replaces it and later boxes are unioned in, so
            // bb covers every boundary including the inflation.
            BoundingBox bb = BoundingBox.Empty;

            for (int i = 0; i < boundaryItems.Count; i++)
            {
                BoundingBox bi = boundaryItems[i].Box;
                if (!bi.IsValid)
                    continue;

                if (!bb.IsValid)
                    bb = bi;
                else
                    bb.Union(bi);
            }

            if (!bb.IsValid)
                return resultCurves;

            double w = bb.Max.X - bb.Min.X;
            double h = bb.Max.Y - bb.Min.Y;

            if (w <= tol || h <= tol)
                return resultCurves;

            // Density sets how many cells fit across the shorter side of bb, from 5 to 100.
            // Math.Round rounds to even, so density 0.3 gives 5 + 95·0.3 = 33.5, which becomes 34.
            int rowsBase = (int)Math.Round(P11Lerp(5.0, 100.0, density));
            if (rowsBase < 2)
                rowsBase = 2;

            double cell = Math.Min(w, h) / rowsBase;
            if (cell <= tol)
                return resultCurves;

            // The radius runs from 0.22 to 0.95 of a cell, so above about 0.5 of a cell
            // neighbouring circles overlap. With the default Mode, smoothstep(0.5) = 0.5 gives
            // rMax = 0.585·cell.
            double rMax = cell * P11Lerp(0.22, 0.95, modeSmooth);
            if (rMax <= tol)
                return resultCurves;

            Point3d center = bb.Center;

            // The grid covers bb plus a full diameter and five spare cells in each direction.
            // Worked example: w = 100, h = 68 and density 0.3 give cell = 68/34 = 2 and rMax =
            // 1.17. Then cols = ceil(102.34/2) + 5 = 57 and rows = ceil(70.34/2) + 5 = 41.
            int cols = Math.Max(3, (int)Math.Ceiling((w + rMax * 2.0) / cell) + 5);
            int rows = Math.Max(3, (int)Math.Ceiling((h + rMax * 2.0) / cell) + 5);

            // Forcing both counts to be odd puts one grid point exactly on the center of bb, so
            // the pattern is symmetric about it.
            if (cols % 2 == 0)
                cols++;
            if (rows % 2 == 0)
                rows++;

            // With cols = 57 and cell = 2, startX = center.X − 56, so the middle column (index 28)
            // lands on center.X.
            double startX = center.X - (cols - 1) * cell * 0.5;
            double startY = center.Y - (rows - 1) * cell * 0.5;

            List<Curve> rawOut = new List<Curve>(cols * rows);

            for (int iy = 0; iy < rows; iy++)
            {
                double py = startY + iy * cell;

                for (int ix = 0; ix < cols; ix++)
                {
                    double px = startX + ix * cell;

                    BoundingBox cellBox = new BoundingBox(
                        new Point3d(px - rMax, py - rMax, 0.0),
                        new Point3d(px + rMax, py + rMax, 0.0)
                    );

                    // Circles whose square extent misses bb by more than tol are skipped before
                    // any intersection work. This makes the spare rows and columns cost almost
                    // nothing.
                    if (!P11BoxIntersectsBoundaryBox(cellBox, bb, tol))
                        continue;

                    Circle circle = new Circle(new Point3d(px, py, 0.0), rMax);
                    if (!circle.IsValid)
                        continue;

                    Curve circleCurve = circle.ToNurbsCurve();
                    if (circleCurve == null || !circleCurve.IsValid)
                        continue;

                    P11MoveClosedCurveSeam(circleCurve);

                    // Each circle can give several arcs, one for each span between boundary
                    // crossings that lies inside the region.
                    List<Curve> clipped = P11TrimCurveToBoundary(circleCurve, boundaryItems, tol);
                    if (clipped != null && clipped.Count > 0)
                        rawOut.AddRange(clipped);
                }
            }

            // Pieces no longer than three tolerances are discarded before mapping back. If the
            // transform back to the original plane throws, that piece is skipped instead of being
            // returned in XY coordinates.
            for (int i = 0; i < rawOut.Count; i++)
            {
                Curve c = rawOut[i];
                if (c == null || !c.IsValid)
                    continue;

                if (c.GetLength() <= tol * 3.0)
                    continue;

                try
                {
                    c.Transform(toWorld);
                }
                catch
                {
                    continue;
                }

                resultCurves.Add(c);
            }

            return resultCurves;
        }

        /// <summary>
        /// Tests whether two boxes overlap in X and Y only, allowing a gap of up to tol on each
        /// side. Z is ignored because all work happens in the XY plane. An invalid box never counts
        /// as overlapping.
        /// </summary>
        private static bool P11BoxIntersectsBoundaryBox(BoundingBox a, BoundingBox b, double tol)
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
        /// Builds a sorted list of cut parameters on a copy of the circle. The list starts with the
        /// domain ends and adds every point hit and the ends of every overlap with each nearby
        /// boundary. Each span between neighbouring cuts is kept when its midpoint is inside the
        /// region and at least six of seven samples are too. When there are no crossings, the
        /// single span T0–T1 is tested, so a circle lying wholly inside comes back whole.
        /// </summary>
        private static List<Curve> P11TrimCurveToBoundary(Curve c, List<BoundaryItem> boundariesXY, double tol)
        {
            List<Curve> result = new List<Curve>();

            if (c == null || !c.IsValid)
                return result;

            if (boundariesXY == null || boundariesXY.Count == 0)
                return result;

            Curve circleCurve = c.DuplicateCurve();
            if (circleCurve == null || !circleCurve.IsValid)
                return result;

            P11MoveClosedCurveSeam(circleCurve);

            BoundingBox cutBox = circleCurve.GetBoundingBox(true);
            if (!cutBox.IsValid)
                return result;

            // The curve's box is inflated by 2·tol, matching the inflation of the boundary boxes,
            // so curves that only touch within tolerance still reach the exact intersection test.
            cutBox.Inflate(tol * 2.0);

            List<double> split = new List<double>();
            split.Add(circleCurve.Domain.T0);
            split.Add(circleCurve.Domain.T1);

            for (int i = 0; i < boundariesXY.Count; i++)
            {
                BoundaryItem item = boundariesXY[i];
                if (item == null || item.Curve == null || !item.Curve.IsValid)
                    continue;

                // Boundaries whose box can't reach the circle are skipped, so the cost of
                // CurveCurve is only paid for nearby boundaries.
                if (!P11BoxIntersectsBoundaryBox(cutBox, item.Box, tol))
                    continue;

                CurveIntersections hits = Intersection.CurveCurve(circleCurve, item.Curve, tol, tol);

                if (hits == null || hits.Count == 0)
                    continue;

                for (int j = 0; j < hits.Count; j++)
                {
                    if (hits[j] == null)
                        continue;

                    if (hits[j].IsPoint)
                    {
                        // Hit parameters are nudged off the domain ends. With tol 0.001, a hit
                        // exactly at T0 becomes T0 + 1e-5, and the merge tolerance of 1e-5 then
                        // treats it as the existing T0 entry.
                        double tp = P11NormalizeParameterInsideDomain(circleCurve, hits[j].ParameterA, tol);
                        P11AddUnique(split, tp, tol * 0.01);
                    }
                    else if (hits[j].IsOverlap)
                    {
                        double t0 = P11NormalizeParameterInsideDomain(circleCurve, hits[j].OverlapA.T0, tol);
                        double t1 = P11NormalizeParameterInsideDomain(circleCurve, hits[j].OverlapA.T1, tol);
                        P11AddUnique(split, t0, tol * 0.01);
                        P11AddUnique(split, t1, tol * 0.01);
                    }
                }
            }

            // After sorting, the list is deduplicated again, because values that were far apart
            // when added can still end up within 0.01·tol of each other.
            split.Sort();

            List<double> clean = new List<double>();

            for (int i = 0; i < split.Count; i++)
                P11AddUnique(clean, split[i], tol * 0.01);

            for (int i = 0; i < clean.Count - 1; i++)
            {
                double t0 = clean[i];
                double t1 = clean[i + 1];

                if (Math.Abs(t1 - t0) <= tol * 0.01)
                    continue;

                // The midpoint is a cheap first test for a span. The trim and the seven-sample
                // check below only run for spans that pass it.
                double tm = (t0 + t1) * 0.5;
                Point3d pm = circleCurve.PointAt(tm);

                if (!P11InsideRegion(pm, boundariesXY, tol))
                    continue;

                Curve piece = null;

                try
                {
                    piece = circleCurve.Trim(t0, t1);
                }
                catch
                {
                    piece = null;
                }

                if (piece == null || !piece.IsValid)
                    continue;

                if (piece.GetLength() <= tol * 3.0)
                    continue;

                if (!P11CurveSamplesInside(piece, boundariesXY, tol))
                    continue;

                result.Add(piece);
            }

            return result;
        }

        /// <summary>
        /// Returns t unchanged when it lies strictly inside the domain. A t at or beyond an end is
        /// pulled inside by eps, the larger of 0.01·tol and 1e-7 of the domain length. Example: for
        /// a domain of 0 to 6.283 and tol 0.001, eps = max(1e-5, 6.3e-7) = 1e-5. A null curve or a
        /// near-zero domain returns t as given.
        /// </summary>
        private static double P11NormalizeParameterInsideDomain(Curve c, double t, double tol)
        {
            if (c == null)
                return t;

            double t0 = c.Domain.T0;
            double t1 = c.Domain.T1;
            double dom = t1 - t0;

            if (dom <= RhinoMath.ZeroTolerance)
                return t;

            double eps = Math.Max(tol * 0.01, dom * 1e-7);

            if (t <= t0)
                return t0 + eps;

            if (t >= t1)
                return t1 - eps;

            return t;
        }

        /// <summary>
        /// Moves the start point of a closed curve to 13.7% along its parameter domain, so a
        /// segment boundary depends on this fixed fraction instead of the curve's own start. Open
        /// or invalid curves are left alone, and any exception from the seam change is ignored.
        /// </summary>
        private static void P11MoveClosedCurveSeam(Curve c)
        {
            if (c == null || !c.IsValid || !c.IsClosed)
                return;

            try
            {
                double seam = c.Domain.ParameterAt(0.137);
                c.ChangeClosedCurveSeam(seam);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Samples seven parameters at (i + 0.5)/7 of the domain, about 0.071 to 0.929, so the
        /// arc's endpoints, which lie on a boundary, are never tested. The arc passes when six or
        /// more samples are inside, so one sample may fail.
        /// </summary>
        private static bool P11CurveSamplesInside(Curve c, List<BoundaryItem> boundariesXY, double tol)
        {
            if (c == null || !c.IsValid)
                return false;

            double t0 = c.Domain.T0;
            double t1 = c.Domain.T1;

            int inside = 0;
            int total = 7;

            for (int i = 0; i < total; i++)
            {
                double u = (i + 0.5) / total;
                double t = t0 + (t1 - t0) * u;
                Point3d p = c.PointAt(t);

                if (P11InsideRegion(p, boundariesXY, tol))
                    inside++;
            }

            return inside >= total - 1;
        }

        /// <summary>
        /// Uses even-odd containment: a point inside an odd number of boundaries is in the region.
        /// A boundary nested in another therefore cuts a hole, and a third one nested inside that
        /// fills it again. A point on any boundary within tol counts as inside immediately.
        /// </summary>
        private static bool P11InsideRegion(Point3d p, List<BoundaryItem> boundariesXY, double tol)
        {
            int count = 0;

            for (int i = 0; i < boundariesXY.Count; i++)
            {
                BoundaryItem item = boundariesXY[i];
                if (item == null || item.Curve == null || !item.Curve.IsValid)
                    continue;

                // A point outside a boundary's inflated box can't be inside that boundary, so the
                // Contains call is skipped without changing the count.
                if (item.Box.IsValid)
                {
                    if (p.X < item.Box.Min.X - tol || p.X > item.Box.Max.X + tol)
                        continue;

                    if (p.Y < item.Box.Min.Y - tol || p.Y > item.Box.Max.Y + tol)
                        continue;
                }

                PointContainment pc = item.Curve.Contains(p, Plane.WorldXY, tol);

                if (pc == PointContainment.Coincident)
                    return true;

                if (pc == PointContainment.Inside)
                    count++;
            }

            return (count & 1) == 1;
        }

        /// <summary>
        /// Pairs a boundary curve in XY coordinates with its bounding box, inflated by 2·tol when
        /// valid. Every box-overlap and containment prefilter uses this inflated box.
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

        /// <summary>
        /// Unwraps x and converts it to closed curves by testing types in a fixed order. Curves and
        /// curve-like structs are closed and added directly. Boxes, surfaces, faces and extrusions
        /// become breps whose boundaries are collected. Meshes contribute their naked edges. Other
        /// goo is cast to Curve, Circle, Rectangle3d and then Box. Any other enumerable is walked
        /// recursively, except strings, which would otherwise be enumerated as characters. Inputs
        /// that match nothing add no curves.
        /// </summary>
        private static void P11CollectCurves(object x, List<Curve> curves)
        {
            if (x == null || curves == null)
                return;

            double tol = P11DocTol();

            object o = P11Unwrap(x);
            if (o == null)
                return;

            Curve c = o as Curve;
            if (c != null)
            {
                P11AddClosedCurve(c, curves, tol);
                return;
            }

            if (o is Circle)
            {
                Circle circle = (Circle)o;

                if (circle.IsValid)
                    P11AddClosedCurve(circle.ToNurbsCurve(), curves, tol);

                return;
            }

            if (o is Rectangle3d)
            {
                Rectangle3d rectangle = (Rectangle3d)o;

                if (rectangle.IsValid)
                    P11AddClosedCurve(rectangle.ToNurbsCurve(), curves, tol);

                return;
            }

            if (o is Box)
            {
                Box box = (Box)o;

                if (box.IsValid)
                {
                    Brep brep = box.ToBrep();
                    if (brep != null)
                        P11CollectBrepBoundaries(brep, curves, tol);
                }

                return;
            }

            if (o is Polyline)
            {
                Polyline polyline = (Polyline)o;

                if (polyline.IsValid)
                    P11AddClosedCurve(new PolylineCurve(polyline), curves, tol);

                return;
            }

            // A single line or arc is passed on like any other curve. It is kept only if
            // MakeClosed can close it within tolerance.
            if (o is Line)
            {
                Line line = (Line)o;

                if (line.IsValid)
                {
                    LineCurve lc = new LineCurve(line);
                    P11AddClosedCurve(lc, curves, tol);
                }

                return;
            }

            if (o is Arc)
            {
                Arc arc = (Arc)o;

                if (arc.IsValid)
                {
                    ArcCurve ac = new ArcCurve(arc);
                    P11AddClosedCurve(ac, curves, tol);
                }

                return;
            }

            if (o is Ellipse)
            {
                Ellipse ellipse = (Ellipse)o;

                if (ellipse.IsValid)
                    P11AddClosedCurve(ellipse.ToNurbsCurve(), curves, tol);

                return;
            }

            Brep inputBrep = o as Brep;
            if (inputBrep != null)
            {
                P11CollectBrepBoundaries(inputBrep, curves, tol);
                return;
            }

            BrepFace brepFace = o as BrepFace;
            if (brepFace != null)
            {
                Brep face = brepFace.DuplicateFace(false);
                if (face != null)
                    P11CollectBrepBoundaries(face, curves, tol);

                return;
            }

            Surface surface = o as Surface;
            if (surface != null)
            {
                Brep brepFromSurface = surface.ToBrep();
                if (brepFromSurface != null)
                    P11CollectBrepBoundaries(brepFromSurface, curves, tol);

                return;
            }

            Extrusion extrusion = o as Extrusion;
            if (extrusion != null)
            {
                Brep brepFromExtrusion = extrusion.ToBrep();
                if (brepFromExtrusion != null)
                    P11CollectBrepBoundaries(brepFromExtrusion, curves, tol);

                return;
            }

            Mesh mesh = o as Mesh;
            if (mesh != null)
            {
                P11CollectMeshBoundaries(mesh, curves, tol);
                return;
            }

            GH_Circle ghCircle = o as GH_Circle;
            if (ghCircle != null)
            {
                Circle circle = ghCircle.Value;
                if (circle.IsValid)
                    P11AddClosedCurve(circle.ToNurbsCurve(), curves, tol);

                return;
            }

            GH_Rectangle ghRectangle = o as GH_Rectangle;
            if (ghRectangle != null)
            {
                Rectangle3d rectangle = ghRectangle.Value;
                if (rectangle.IsValid)
                    P11AddClosedCurve(rectangle.ToNurbsCurve(), curves, tol);

                return;
            }

            GH_Box ghBox = o as GH_Box;
            if (ghBox != null)
            {
                Box box = ghBox.Value;
                if (box.IsValid)
                {
                    Brep brep = box.ToBrep();
                    if (brep != null)
                        P11CollectBrepBoundaries(brep, curves, tol);
                }

                return;
            }

            IGH_Goo goo = o as IGH_Goo;
            if (goo != null)
            {
                Curve castedCurve;
                if (goo.CastTo(out castedCurve) && castedCurve != null && castedCurve.IsValid)
                {
                    P11AddClosedCurve(castedCurve, curves, tol);
                    return;
                }

                Circle castedCircle;
                if (goo.CastTo(out castedCircle) && castedCircle.IsValid)
                {
                    P11AddClosedCurve(castedCircle.ToNurbsCurve(), curves, tol);
                    return;
                }

                Rectangle3d castedRectangle;
                if (goo.CastTo(out castedRectangle) && castedRectangle.IsValid)
                {
                    P11AddClosedCurve(castedRectangle.ToNurbsCurve(), curves, tol);
                    return;
                }

                Box castedBox;
                if (goo.CastTo(out castedBox) && castedBox.IsValid)
                {
                    Brep brep = castedBox.ToBrep();
                    if (brep != null)
                        P11CollectBrepBoundaries(brep, curves, tol);

                    return;
                }
            }

            IEnumerable en = o as IEnumerable;

            if (en != null && !(o is string))
            {
                foreach (object y in en)
                    P11CollectCurves(y, curves);
            }
        }

        /// <summary>
        /// Works on a duplicate, so the caller's curve is never modified. It tries to close an open
        /// copy once within tol, then rejects anything still open or no longer than 4·tol.
        /// </summary>
        private static void P11AddClosedCurve(Curve input, List<Curve> curves, double tol)
        {
            if (input == null || !input.IsValid || curves == null)
                return;

            Curve c = input.DuplicateCurve();
            if (c == null || !c.IsValid)
                return;

            if (!c.IsClosed)
            {
                try
                {
                    c.MakeClosed(tol);
                }
                catch
                {
                }
            }

            if (!c.IsClosed)
                return;

            if (c.GetLength() <= tol * 4.0)
                return;

            curves.Add(c);
        }

        /// <summary>
        /// Falls back through three sources of boundary. First the naked edges joined together. If
        /// there are none, as for a closed solid, the outer loops of the face with the largest
        /// area. If no face has a computable area, all edges joined together.
        /// </summary>
        private static void P11CollectBrepBoundaries(Brep brep, List<Curve> curves, double tol)
        {
            if (brep == null || !brep.IsValid || curves == null)
                return;

            Curve[] naked = null;

            try
            {
                naked = brep.DuplicateNakedEdgeCurves(true, true);
            }
            catch
            {
                naked = null;
            }

            if (naked != null && naked.Length > 0)
            {
                P11AddJoinedCurves(naked, curves, tol);
                return;
            }

            // The comparison is strict, so among faces of equal area the lowest index wins. For a
            // 10×10×2 box, the first of the two 100-unit faces is used.
            int bestFace = -1;
            double bestArea = -1.0;

            for (int i = 0; i < brep.Faces.Count; i++)
            {
                Brep face = null;

                try
                {
                    face = brep.Faces[i].DuplicateFace(false);
                }
                catch
                {
                    face = null;
                }

                if (face == null || !face.IsValid)
                    continue;

                AreaMassProperties area = null;

                try
                {
                    area = AreaMassProperties.Compute(face);
                }
                catch
                {
                    area = null;
                }

                if (area == null)
                    continue;

                if (area.Area > bestArea)
                {
                    bestArea = area.Area;
                    bestFace = i;
                }
            }

            if (bestFace >= 0)
            {
                BrepFace f = brep.Faces[bestFace];

                for (int i = 0; i < f.Loops.Count; i++)
                {
                    BrepLoop loop = f.Loops[i];

                    if (loop == null || loop.LoopType != BrepLoopType.Outer)
                        continue;

                    Curve loopCurve = null;

                    try
                    {
                        loopCurve = loop.To3dCurve();
                    }
                    catch
                    {
                        loopCurve = null;
                    }

                    if (loopCurve != null && loopCurve.IsValid)
                        P11AddClosedCurve(loopCurve, curves, tol);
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
                P11AddJoinedCurves(edges, curves, tol);
        }

        /// <summary>
        /// Joins with a gap tolerance of 4·tol. If joining throws or gives nothing, the input
        /// pieces are added one by one, and each survives only if it can be closed on its own.
        /// </summary>
        private static void P11AddJoinedCurves(Curve[] input, List<Curve> curves, double tol)
        {
            if (input == null || input.Length == 0 || curves == null)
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
                    P11AddClosedCurve(joined[i], curves, tol);

                return;
            }

            for (int i = 0; i < input.Length; i++)
                P11AddClosedCurve(input[i], curves, tol);
        }

        /// <summary>
        /// Each naked-edge polyline of the mesh becomes a candidate boundary. A mesh without naked
        /// edges contributes nothing.
        /// </summary>
        private static void P11CollectMeshBoundaries(Mesh mesh, List<Curve> curves, double tol)
        {
            if (mesh == null || !mesh.IsValid || curves == null)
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
                Polyline p = naked[i];
                if (!p.IsValid)
                    continue;

                PolylineCurve pc = new PolylineCurve(p);
                P11AddClosedCurve(pc, curves, tol);
            }
        }

        /// <summary>
        /// Tries TryGetPlane first. If that fails or throws, it fits a plane to 32 samples spread
        /// from T0 to T1 inclusive, and accepts the fit only when the largest deviation is at most
        /// 10·tol. pl stays Plane.Unset on failure.
        /// </summary>
        private static bool P11TryCurvePlane(Curve c, double tol, out Plane pl)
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

            int samples = 32;
            double t0 = c.Domain.T0;
            double t1 = c.Domain.T1;

            for (int i = 0; i < samples; i++)
            {
                double t = t0 + (t1 - t0) * ((double)i / (samples - 1));
                pts.Add(c.PointAt(t));
            }

            Plane fitted;
            double maxDev;

            PlaneFitResult result = Plane.FitPlaneToPoints(pts, out fitted, out maxDev);

            if (result != PlaneFitResult.Success)
                return false;

            if (maxDev > tol * 10.0)
                return false;

            pl = fitted;

            return pl.IsValid;
        }

        /// <summary>
        /// Peels off GH_ObjectWrapper layers and goo ScriptVariable results recursively. The sv !=
        /// x check stops the recursion when a goo returns itself. If ScriptVariable throws, the goo
        /// itself is returned.
        /// </summary>
        private static object P11Unwrap(object x)
        {
            if (x == null)
                return null;

            GH_ObjectWrapper wrapper = x as GH_ObjectWrapper;
            if (wrapper != null)
                return P11Unwrap(wrapper.Value);

            IGH_Goo goo = x as IGH_Goo;

            if (goo != null)
            {
                try
                {
                    object sv = goo.ScriptVariable();

                    if (sv != null && sv != x)
                        return P11Unwrap(sv);
                }
                catch
                {
                }
            }

            return x;
        }

        /// <summary>
        /// Linear scan, so adding n values costs O(n²). A value within tolerance of an existing
        /// entry is dropped, and the first value seen is the one kept.
        /// </summary>
        private static void P11AddUnique(List<double> values, double value, double tolerance)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (Math.Abs(values[i] - value) <= tolerance)
                    return;
            }

            values.Add(value);
        }

        /// <summary>
        /// Uses the active document's absolute tolerance when one exists and is above zero
        /// tolerance. Otherwise, or if reading it throws, it uses 0.001.
        /// </summary>
        private static double P11DocTol()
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

        private static double P11Clamp01(double x)
        {
            if (x < 0.0) return 0.0;
            if (x > 1.0) return 1.0;
            return x;
        }

        /// <summary>
        /// The cubic 3t² − 2t³ on clamped input. It maps 0 to 0, 0.5 to 0.5 and 1 to 1, with zero
        /// slope at both ends.
        /// </summary>
        private static double P11SmoothStep01(double t)
        {
            t = P11Clamp01(t);
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>
        /// Does no clamping. Callers pass t already clamped to 0..1, so results stay between a and
        /// b.
        /// </summary>
        private static double P11Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }
    }
}

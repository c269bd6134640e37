/*
 * Fills closed planar boundaries with smooth contour curves from a summed Gaussian field. Input
 * geometry is gathered into closed curves, mapped from the first curve's plane onto world XY, and
 * wrapped with cached, inflated bounding boxes. Jittered seed points are placed inside the region,
 * and their Gaussian bumps are sampled on a grid. Marching squares traces contours at several iso
 * levels. Each contour is joined, smoothed, clipped to the boundaries and filtered for size and
 * crowding, then mapped back to the original plane. Every point test uses world XY containment, so
 * curves must be moved into the local frame before any inside test runs.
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
    /// Grasshopper component with no instance fields; all work happens in static methods, so each
    /// solve is independent of earlier ones.
    /// </summary>
    public class Pattern13 : GH_Component
    {
        /// <summary>
        /// Registers the display name, nickname, description, tab "CNC.Path" and panel "Pattern".
        /// </summary>
        public Pattern13()
            : base("Pattern13", "P13", "Generates pattern 13 inside closed planar boundaries.", "CNC.Path", "Pattern")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Generic list input accepts mixed geometry types; the boundary collector turns each
            // item into closed curves.
            p.AddGenericParameter("Boundary", "B", "Closed planar boundary curves that limit the generated pattern.", GH_ParamAccess.list);
            // Values outside 0..1 are accepted here and clamped later in Execute.
            p.AddNumberParameter("Mode", "M", "Pattern variation from 0 to 1.", GH_ParamAccess.item, 0.5);
            p.AddNumberParameter("Density", "D", "Pattern density from 0 to 1.", GH_ParamAccess.item, 0.3);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Curves come back in the plane of the first boundary, not in world XY.
            p.AddCurveParameter("Pattern", "P", "Generated pattern curves clipped inside the boundaries.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<object> Boundary = new List<object>();
            double Mode = 0.5, Density = 0.3;

            // Without boundary data the solve ends before any output is set.
            if (!DA.GetDataList(0, Boundary)) return;
            DA.GetData(1, ref Mode);
            DA.GetData(2, ref Density);

            List<Curve> result = Execute(Boundary, Mode, Density);
            DA.SetDataList(0, result);
        }

        /// <summary>
        /// Runs the whole pipeline and returns an empty list at each stage that leaves nothing to
        /// work with.
        /// </summary>
        private static List<Curve> Execute(List<object> Boundary, double Mode, double Density)
        {
            List<Curve> result = new List<Curve>();

            // A document tolerance at or below zero tolerance falls back to 0.01.
            double tol = P13DocTol();
            if (tol <= RhinoMath.ZeroTolerance) tol = 0.01;

            // ---------- collect boundaries ----------
            List<Curve> rawInputs = new List<Curve>();
            // Each list item is expanded into closed planar curves, which are appended to
            // rawInputs.
            if (Boundary != null)
            {
                for (int i = 0; i < Boundary.Count; i++)
                    PatternInput.CollectPlanarBoundaries(Boundary[i], rawInputs, tol);
            }

            if (rawInputs.Count == 0) return result;

            List<Curve> analysisCurves = new List<Curve>();
            for (int i = 0; i < rawInputs.Count; i++)
            {
                Curve src = rawInputs[i];
                if (src == null || !src.IsValid) continue;

                // Works on a copy so MakeClosed does not alter the input geometry.
                Curve c = src.DuplicateCurve();
                if (c == null || !c.IsValid) continue;

                if (!c.IsClosed)
                {
                    // MakeClosed can fail or throw; the closed check below drops any curve it
                    // could not close.
                    try { c.MakeClosed(tol); } catch { }
                }

                if (!c.IsClosed) continue;
                // Very short loops are dropped; with tol 0.01, any curve of length 0.04 or less is
                // skipped.
                if (c.GetLength() <= tol * 4.0) continue;

                analysisCurves.Add(c);
            }

            if (analysisCurves.Count == 0) return result;

            // ---------- build analysis plane ----------
            Plane basePlane;
            // Only the first curve's plane is used, so the other boundaries are treated as lying
            // in that plane; a non-planar first curve falls back to WorldXY, which makes both
            // transforms identity.
            if (!analysisCurves[0].TryGetPlane(out basePlane, tol))
                basePlane = Plane.WorldXY;

            // toWorldXY brings boundaries into the local frame; worldToOriginalPlane maps the
            // finished curves back at the end.
            Transform toWorldXY = Transform.PlaneToPlane(basePlane, Plane.WorldXY);
            Transform worldToOriginalPlane = Transform.PlaneToPlane(Plane.WorldXY, basePlane);

            List<Curve> localCurves = new List<Curve>();
            for (int i = 0; i < analysisCurves.Count; i++)
            {
                Curve c = analysisCurves[i].DuplicateCurve();
                if (c == null || !c.IsValid) continue;

                c.Transform(toWorldXY);
                if (c == null || !c.IsValid) continue;

                if (!c.IsClosed)
                {
                    try { c.MakeClosed(tol); } catch { }
                }

                if (!c.IsClosed) continue;

                // Places the seam at 13.7% of the curve's domain before the curve is used as a
                // boundary.
                P13MoveClosedCurveSeam(c);
                localCurves.Add(c);
            }

            if (localCurves.Count == 0) return result;

            List<BoundaryItem> boundaries = new List<BoundaryItem>();
            for (int i = 0; i < localCurves.Count; i++)
            {
                // BoundaryItem stores the curve and its bounding box inflated by 2*tol, which the
                // inside and overlap tests use as a quick reject.
                BoundaryItem item = new BoundaryItem(localCurves[i], tol);
                if (item.Box.IsValid)
                    boundaries.Add(item);
            }

            if (boundaries.Count == 0) return result;

            // The first valid box seeds the union, because bb starts as BoundingBox.Empty.
            BoundingBox bb = BoundingBox.Empty;
            for (int i = 0; i < boundaries.Count; i++)
            {
                BoundingBox b = boundaries[i].Box;
                if (!b.IsValid) continue;
                if (!bb.IsValid) bb = b;
                else bb.Union(b);
            }

            if (!bb.IsValid) return result;

            double w = bb.Max.X - bb.Min.X;
            double h = bb.Max.Y - bb.Min.Y;
            // minSize, the shorter side of the overall box, scales every size-based threshold
            // below.
            double minSize = Math.Min(w, h);

            // A region thinner than tol in either direction produces no pattern.
            if (w <= tol || h <= tol || minSize <= tol) return result;

            double mode01 = P13Clamp01(Mode);
            double density01 = P13Clamp01(Density);

            // ---------- main pattern: implicit field / isocontours ----------
            //
            // Idea:
            // - Generate a distorted grid of seed centers inside boundary.
            // - Build a scalar field F(x,y) = sum Gaussian(center_i).
            // - Extract smooth isocontours of F.
            // - Mode changes field irregularity / threshold bias.
            // - Density changes number of seeds and number/thickness of isocontours.

            int target = 20 + (int)Math.Round(density01 * 76.0);
            // Seed target runs from 20 to 96; density 0.3 gives 20 + round(22.8) = 43.
            target = Math.Max(20, Math.Min(96, target));

            // Higher density gives smaller bumps and higher mode gives larger ones; with minSize
            // 100, density 0.3 and mode 0.5, radius = 100 * 0.0855 * 1.05 ≈ 8.98.
            double baseRadius = minSize * P13Lerp(0.105, 0.040, density01) * P13Lerp(0.92, 1.18, mode01);

            // Only seeds that fall inside the region become blobs, so the count can be below
            // target or even zero.
            List<P13Blob> blobs = P13CreateBlobs(
                boundaries,
                bb,
                target,
                baseRadius,
                density01,
                tol);

            if (blobs.Count == 0) return result;

            // Grid resolution along X runs from 56 to 126 samples; density 0.3 gives 77.
            int field = 56 + (int)Math.Round(density01 * 70.0);
            field = Math.Max(56, Math.Min(126, field));

            int nxField = field;
            // Rows follow the aspect ratio; with w 200 and h 120, 77 * 0.6 = 46.2 rounds to 46,
            // clamped to 42..126.
            int nyField = (int)Math.Round(field * h / Math.Max(w, tol));
            nyField = Math.Max(42, Math.Min(126, nyField));

            // Spacing puts the first and last samples exactly on the box edges.
            double cellX = w / Math.Max(1, nxField - 1);
            double cellY = h / Math.Max(1, nyField - 1);

            double[,] values = new double[nxField, nyField];

            // Brute-force evaluation costs grid points times blob count; at 126 by 126 with 96
            // blobs that is about 1.5 million exponentials.
            for (int ix = 0; ix < nxField; ix++)
            {
                double x = bb.Min.X + ix * cellX;

                for (int iy = 0; iy < nyField; iy++)
                {
                    double y = bb.Min.Y + iy * cellY;
                    double value = 0.0;

                    for (int bi = 0; bi < blobs.Count; bi++)
                    {
                        P13Blob blob = blobs[bi];

                        double dx = x - blob.C.X;
                        double dy = y - blob.C.Y;
                        double d2 = dx * dx + dy * dy;
                        double sigma = blob.R;

                        // Soft local influence. Isolevels above 1 create nice closed enclosed outlines.
                        double localSigma2 = 2.0 * sigma * sigma;
                        // exp(-d²/(2σ²)) gives 1 at a blob centre and about 0.607 at distance σ;
                        // the 1e-9 floor keeps a zero radius from dividing by zero.
                        value += Math.Exp(-d2 / Math.Max(localSigma2, 1.0e-9));
                    }

                    values[ix, iy] = value;
                }
            }

            // Each level is contoured on its own, and the level order decides which curves win the
            // crowding check.
            List<double> isoLevels = P13BuildIsoLevels(mode01, density01);

            // With minSize 100 and density 0.3, these give a minimum length of 3.2, a minimum
            // closed area of 8.66 and a minimum spacing of 0.665.
            double minSegmentLength = minSize * P13Lerp(0.038, 0.018, density01);
            double minCurveArea = minSize * minSize * P13Lerp(0.0011, 0.00032, density01);
            double minExistingDist = minSize * P13Lerp(0.008, 0.0035, density01);

            // Accepted curves from every level; each new part is checked against this list, so
            // curves from earlier levels take priority.
            List<Curve> all = new List<Curve>();

            for (int li = 0; li < isoLevels.Count; li++)
            {
                double iso = isoLevels[li];
                List<Curve> rawSegs = new List<Curve>();

                // Each cell's corners go counter-clockwise as p00, p10, p11, p01, which is the
                // edge order the marching squares routine expects.
                for (int ix = 0; ix < nxField - 1; ix++)
                {
                    double x0 = bb.Min.X + ix * cellX;
                    double x1 = bb.Min.X + (ix + 1) * cellX;

                    for (int iy = 0; iy < nyField - 1; iy++)
                    {
                        double y0 = bb.Min.Y + iy * cellY;
                        double y1 = bb.Min.Y + (iy + 1) * cellY;

                        Point3d p00 = new Point3d(x0, y0, 0);
                        Point3d p10 = new Point3d(x1, y0, 0);
                        Point3d p11 = new Point3d(x1, y1, 0);
                        Point3d p01 = new Point3d(x0, y1, 0);

                        double v00 = values[ix, iy];
                        double v10 = values[ix + 1, iy];
                        double v11 = values[ix + 1, iy + 1];
                        double v01 = values[ix, iy + 1];

                        P13AddMarchingSquareSegments(
                            rawSegs,
                            p00, p10, p11, p01,
                            v00, v10, v11, v01,
                            iso,
                            tol);
                    }
                }

                if (rawSegs.Count == 0) continue;

                Curve[] joined = null;
                try
                {
                    // Joins the short cell segments into polylines, bridging gaps up to 2*tol; if
                    // the join fails, the level is skipped.
                    joined = Curve.JoinCurves(rawSegs, tol * 2.0);
                }
                catch
                {
                    joined = null;
                }

                if (joined == null || joined.Length == 0)
                    continue;

                for (int ji = 0; ji < joined.Length; ji++)
                {
                    Curve jc = joined[ji];
                    if (jc == null || !jc.IsValid) continue;

                    // Tiny pieces are rejected before smoothing so they cost no fitting or
                    // clipping.
                    if (P13IsTinyCurve(jc, minSegmentLength, minCurveArea, tol))
                        continue;

                    // The resampling step is about 1.15 grid cells, which smooths out cell-sized
                    // kinks; the joined curve is used if smoothing returns nothing.
                    Curve smooth = P13MakeLightSmoothCurve(jc, cellX * 1.15, tol);
                    if (smooth == null) smooth = jc;

                    // Cuts the curve wherever it meets a boundary and keeps only the parts inside
                    // the region.
                    List<Curve> localParts = P13ClipCurveToBoundary(smooth, boundaries, tol);

                    for (int pi = 0; pi < localParts.Count; pi++)
                    {
                        Curve part = localParts[pi];
                        if (part == null || !part.IsValid) continue;

                        if (P13IsTinyCurve(part, minSegmentLength, minCurveArea, tol))
                            continue;

                        if (!P13CurveInsideRegion(part, boundaries, tol))
                            continue;

                        // Parts closer than minExistingDist to an accepted curve are dropped,
                        // which keeps neighbouring levels from stacking on top of each other.
                        if (P13TooCloseToExisting(part, all, minExistingDist, tol))
                            continue;

                        all.Add(part);
                    }
                }
            }

            for (int i = 0; i < all.Count; i++)
            {
                Curve orig = all[i];
                if (orig == null || !orig.IsValid) continue;

                // Transforms the accepted curve in place, so the output holds the same objects
                // that were built in the local frame.
                orig.Transform(worldToOriginalPlane);
                result.Add(orig);
            }

            return result;
        }

        // ---------------- field blobs ----------------

        private class P13Blob
        {
            /// <summary>
            /// Seed centre in the local world XY frame.
            /// </summary>
            public Point3d C;
            /// <summary>
            /// Used as the Gaussian sigma for this seed.
            /// </summary>
            public double R;

            public P13Blob(Point3d c, double r)
            {
                C = c;
                R = r;
            }
        }

        /// <summary>
        /// Lays seeds on a staggered grid whose cell count is close to target, jitters them with a
        /// deterministic hash, and keeps those inside the region.
        /// </summary>
        private static List<P13Blob> P13CreateBlobs(
            List<BoundaryItem> boundaries,
            BoundingBox bb,
            int target,
            double baseRadius,
            double density,
            double tol)
        {
            List<P13Blob> blobs = new List<P13Blob>();

            double w = bb.Max.X - bb.Min.X;
            double h = bb.Max.Y - bb.Min.Y;

            // cols is about sqrt(target * w / h) so cells stay roughly square; target 43 with w
            // 200 and h 100 gives ceil(9.27) = 10 columns and ceil(4.3) = 5 rows.
            int cols = (int)Math.Ceiling(Math.Sqrt(target * w / Math.Max(h, 0.0001)));
            cols = Math.Max(4, cols);

            int rows = (int)Math.Ceiling((double)target / cols);
            // Both counts are at least 4, so at least 16 candidates are tried even at low targets.
            rows = Math.Max(4, rows);

            double dx = w / Math.Max(1, cols);
            double dy = h / Math.Max(1, rows);

            for (int r = 0; r < rows; r++)
            {
                // Odd rows shift by half a cell, which gives a brick-like offset pattern.
                double rowShift = (r % 2 == 0) ? 0.0 : dx * 0.5;

                for (int c = 0; c < cols; c++)
                {
                    double x = bb.Min.X + (c + 0.5) * dx + rowShift;
                    double y = bb.Min.Y + (r + 0.5) * dy;

                    // Shifted seeds that land past the right edge of the box are dropped before
                    // jitter.
                    if (x > bb.Max.X) continue;

                    // Stable per-cell distortion.
                    x += (P13Hash(c, r, 13) - 0.5) * dx * 0.42;
                    // Jitter is up to ±21% of a cell on each axis and depends only on column, row
                    // and a salt, so the same inputs always give the same pattern.
                    y += (P13Hash(c, r, 29) - 0.5) * dy * 0.42;

                    Point3d sample = new Point3d(x, y, 0);

                    if (!P13InsideRegion(sample, boundaries, tol))
                        continue;

                    // Each seed's radius varies between 0.8 and 1.2 times baseRadius, using a
                    // third hash salt.
                    double localR = baseRadius * P13Lerp(0.80, 1.20, P13Hash(c, r, 47));
                    blobs.Add(new P13Blob(sample, localR));
                }
            }

            return blobs;
        }

        /// <summary>
        /// Returns evenly spaced iso values from a mode-driven low level up to a density-driven
        /// high level.
        /// </summary>
        private static List<double> P13BuildIsoLevels(double mode, double density)
        {
            List<double> levels = new List<double>();

            // Level count runs from 5 to 11; density 0.3 gives 5 + round(1.8) = 7.
            int levelCount = 5 + (int)Math.Round(density * 6.0);
            levelCount = Math.Max(5, Math.Min(11, levelCount));

            // Lower levels produce softer/larger outlines.
            // Higher levels create stronger enclosed internal loops.
            double lowLevel = P13Lerp(0.34, 0.16, mode);
            // Mode 0.5 gives low 0.25 and density 0.3 gives high 1.251, so seven levels step by
            // about 0.167.
            double highLevel = P13Lerp(1.05, 1.72, density);

            for (int i = 0; i < levelCount; i++)
            {
                double t = levelCount == 1 ? 0.0 : (double)i / (levelCount - 1);
                levels.Add(P13Lerp(lowLevel, highLevel, t));
            }

            return levels;
        }

        /// <summary>
        /// Marching squares on one cell: corners at or above iso count as inside, and crossings are
        /// collected in edge order bottom, right, top, left.
        /// </summary>
        private static void P13AddMarchingSquareSegments(
            List<Curve> segments,
            Point3d p00, Point3d p10, Point3d p11, Point3d p01,
            double v00, double v10, double v11, double v01,
            double iso,
            double tol)
        {
            bool b00 = v00 >= iso;
            bool b10 = v10 >= iso;
            bool b11 = v11 >= iso;
            bool b01 = v01 >= iso;

            List<Point3d> pts = new List<Point3d>(4);

            if (b00 != b10) pts.Add(P13Interpolate(p00, p10, v00, v10, iso));
            if (b10 != b11) pts.Add(P13Interpolate(p10, p11, v10, v11, iso));
            if (b11 != b01) pts.Add(P13Interpolate(p11, p01, v11, v01, iso));
            if (b01 != b00) pts.Add(P13Interpolate(p01, p00, v01, v00, iso));

            // Two crossings form one segment; segments of length tol or less are skipped.
            if (pts.Count == 2)
            {
                if (pts[0].DistanceTo(pts[1]) > tol)
                    segments.Add(new LineCurve(pts[0], pts[1]));
                return;
            }

            // Four crossings mean corners 00 and 11 agree with each other and differ from 10 and
            // 01; one or three crossings cannot occur, because sign changes around a loop come in
            // pairs.
            if (pts.Count == 4)
            {
                // Saddle case. Use center estimate to choose stable diagonal.
                double center = (v00 + v10 + v11 + v01) * 0.25;

                // If the cell centre agrees with corner 00, the inside joins across the 00–11
                // diagonal, so the contours cut off corners 10 and 01 (bottom–right and top–left);
                // otherwise they cut off 00 and 11 (bottom–left and right–top).
                if ((center >= iso) == b00)
                {
                    if (pts[0].DistanceTo(pts[1]) > tol)
                        segments.Add(new LineCurve(pts[0], pts[1]));
                    if (pts[2].DistanceTo(pts[3]) > tol)
                        segments.Add(new LineCurve(pts[2], pts[3]));
                }
                else
                {
                    if (pts[0].DistanceTo(pts[3]) > tol)
                        segments.Add(new LineCurve(pts[0], pts[3]));
                    if (pts[1].DistanceTo(pts[2]) > tol)
                        segments.Add(new LineCurve(pts[1], pts[2]));
                }
            }
        }

        /// <summary>
        /// Linear interpolation of where the field crosses iso along an edge; va 0.8, vb 1.4 and
        /// iso 1.0 give t = 0.2 / 0.6 ≈ 0.333.
        /// </summary>
        private static Point3d P13Interpolate(Point3d a, Point3d b, double va, double vb, double iso)
        {
            double t = 0.5;
            double den = vb - va;

            // Equal end values leave t at the midpoint; clamping keeps the point on the edge.
            if (Math.Abs(den) > 1.0e-12)
                t = (iso - va) / den;

            t = P13Clamp01(t);

            return new Point3d(
                P13Lerp(a.X, b.X, t),
                P13Lerp(a.Y, b.Y, t),
                P13Lerp(a.Z, b.Z, t));
        }

        // ---------------- clipping ----------------

        private static List<Curve> P13ClipCurveToBoundary(Curve c, List<BoundaryItem> boundaries, double tol)
        {
            List<Curve> parts = new List<Curve>();

            if (c == null || !c.IsValid) return parts;
            if (boundaries == null || boundaries.Count == 0) return parts;

            Curve working = c.DuplicateCurve();
            if (working == null || !working.IsValid) return parts;

            // The seam is moved so a closed curve's start point is placed consistently before
            // splitting.
            if (working.IsClosed)
                P13MoveClosedCurveSeam(working);

            BoundingBox cb = working.GetBoundingBox(true);
            if (!cb.IsValid) return parts;

            // Inflating by 2*tol stops boundaries that only touch the curve's box from being
            // skipped.
            cb.Inflate(tol * 2.0);

            List<double> splitParams = new List<double>();

            for (int b = 0; b < boundaries.Count; b++)
            {
                BoundaryItem item = boundaries[b];
                if (item == null || item.Curve == null || !item.Curve.IsValid) continue;
                if (!P13BoxesOverlap(cb, item.Box)) continue;

                CurveIntersections xs =
                    Intersection.CurveCurve(working, item.Curve, tol, tol);

                if (xs == null) continue;

                for (int i = 0; i < xs.Count; i++)
                {
                    IntersectionEvent ev = xs[i];
                    if (ev == null) continue;

                    if (ev.IsPoint)
                    {
                        // Hits at or beyond the domain ends are pulled just inside the domain
                        // before they are stored.
                        double safe = P13NormalizeParameterInsideDomain(working, ev.ParameterA, tol);
                        // Parameters within tol*0.01 of one already stored are treated as the same
                        // split.
                        P13AddUnique(splitParams, safe, tol * 0.01);
                    }
                    else if (ev.IsOverlap)
                    {
                        // Split at both ends of the overlap.
                        double pa = P13NormalizeParameterInsideDomain(working, ev.OverlapA.T0, tol);
                        double pb = P13NormalizeParameterInsideDomain(working, ev.OverlapA.T1, tol);

                        P13AddUnique(splitParams, pa, tol * 0.01);
                        P13AddUnique(splitParams, pb, tol * 0.01);
                    }
                }
            }

            // With no crossings, the curve lies wholly on one side, and one region test decides
            // whether to keep it.
            if (splitParams.Count == 0)
            {
                if (P13CurveInsideRegion(working, boundaries, tol))
                    parts.Add(working);

                return parts;
            }

            splitParams.Sort();

            List<double> clean = new List<double>();
            for (int i = 0; i < splitParams.Count; i++)
            {
                double t = splitParams[i];

                // Parameters within tol*0.001 of an end are dropped, because splitting there would
                // only make a sliver.
                if (t <= working.Domain.T0 + tol * 0.001) continue;
                if (t >= working.Domain.T1 - tol * 0.001) continue;

                P13AddUnique(clean, t, tol * 0.01);
            }

            if (clean.Count == 0)
            {
                if (P13CurveInsideRegion(working, boundaries, tol))
                    parts.Add(working);

                return parts;
            }

            Curve[] split = null;
            try
            {
                // If the split throws or returns nothing, the unsplit curve goes through the same
                // whole-curve test.
                split = working.Split(clean.ToArray());
            }
            catch
            {
                split = null;
            }

            if (split == null || split.Length == 0)
            {
                if (P13CurveInsideRegion(working, boundaries, tol))
                    parts.Add(working);

                return parts;
            }

            for (int i = 0; i < split.Length; i++)
            {
                Curve part = split[i];
                if (part == null || !part.IsValid) continue;

                double len = 0.0;
                try { len = part.GetLength(); } catch { continue; }

                // Pieces of length 2*tol or less are dropped as intersection slivers.
                if (len <= tol * 2.0) continue;

                if (!P13CurveInsideRegion(part, boundaries, tol))
                    continue;

                parts.Add(part);
            }

            return parts;
        }

        /// <summary>
        /// Samples points at slice midpoints of the domain and accepts the curve if at most one
        /// sample is outside; for a closed curve, 6 of 7 samples must be inside.
        /// </summary>
        private static bool P13CurveInsideRegion(Curve c, List<BoundaryItem> boundaries, double tol)
        {
            if (c == null || !c.IsValid) return false;

            int sampleCount = c.IsClosed ? 7 : 5;
            int inside = 0;

            for (int i = 0; i < sampleCount; i++)
            {
                double u = (i + 0.5) / sampleCount;
                double t = c.Domain.ParameterAt(u);
                Point3d p = c.PointAt(t);

                if (P13InsideRegion(p, boundaries, tol))
                    inside++;
            }

            return inside >= sampleCount - 1;
        }

        /// <summary>
        /// Uses the even-odd rule: a point counts as inside when it lies in an odd number of
        /// boundary curves, so a boundary nested in another acts as a hole. A point on any boundary
        /// returns true at once.
        /// </summary>
        private static bool P13InsideRegion(Point3d p, List<BoundaryItem> boundaries, double tol)
        {
            int containedCount = 0;

            for (int i = 0; i < boundaries.Count; i++)
            {
                BoundaryItem item = boundaries[i];
                if (item == null || item.Curve == null || !item.Curve.IsValid)
                    continue;

                if (item.Box.IsValid)
                {
                    // A point outside a boundary's inflated box cannot be inside that curve, so
                    // the exact containment test is skipped.
                    if (p.X < item.Box.Min.X - tol) continue;
                    if (p.X > item.Box.Max.X + tol) continue;
                    if (p.Y < item.Box.Min.Y - tol) continue;
                    if (p.Y > item.Box.Max.Y + tol) continue;
                }

                // Containment is measured in WorldXY, which is why the boundaries were moved into
                // the local frame first.
                PointContainment res = item.Curve.Contains(p, Plane.WorldXY, tol);

                if (res == PointContainment.Coincident)
                    return true;

                if (res == PointContainment.Inside)
                    containedCount++;
            }

            return (containedCount & 1) == 1;
        }

        // ---------------- curve prep / filters ----------------

        private static Curve P13MakeLightSmoothCurve(Curve c, double sampleStep, double tol)
        {
            if (c == null || !c.IsValid) return null;

            double len;
            try { len = c.GetLength(); }
            catch { return c; }

            if (len <= tol * 10.0) return c;

            bool closed = c.IsClosed;

            int n = (int)Math.Round(len / Math.Max(sampleStep, tol));
            // Sample count is length / step, clamped to 8..36 for closed curves or 5..36 for open
            // ones; length 50 with step 2 gives 25.
            n = Math.Max(closed ? 8 : 5, Math.Min(36, n));

            List<Point3d> pts = new List<Point3d>();
            Interval dom = c.Domain;

            if (closed)
            {
                for (int i = 0; i < n; i++)
                {
                    // Closed curves are sampled at i/n, so the start point is not repeated; it is
                    // appended after relaxation to close the loop.
                    double t = dom.ParameterAt((double)i / n);
                    pts.Add(c.PointAt(t));
                }

                pts = P13RelaxPoints(pts, true);
                if (pts.Count > 2)
                    pts.Add(pts[0]);
            }
            else
            {
                for (int i = 0; i < n; i++)
                {
                    double u = n == 1 ? 0.0 : (double)i / (n - 1);
                    double t = dom.ParameterAt(u);
                    pts.Add(c.PointAt(t));
                }

                pts = P13RelaxPoints(pts, false);
            }

            if (pts.Count < 4) return c;

            Curve smooth = null;
            try
            {
                smooth = Curve.CreateInterpolatedCurve(pts, 3);
            }
            catch
            {
                smooth = null;
            }

            if (smooth != null && smooth.IsValid) return smooth;

            return c;
        }

        /// <summary>
        /// Each point becomes (previous + 2·self + next) / 4; for example, x values 0, 4, 0 give a
        /// middle value of 2. Open ends stay fixed, and closed lists wrap around. Neighbours are
        /// read from the input list, so one pass never feeds on its own output.
        /// </summary>
        private static List<Point3d> P13RelaxPoints(List<Point3d> pts, bool closed)
        {
            if (pts == null || pts.Count < 4) return pts;

            List<Point3d> result = new List<Point3d>();

            for (int i = 0; i < pts.Count; i++)
            {
                if (!closed)
                {
                    if (i == 0 || i == pts.Count - 1)
                    {
                        result.Add(pts[i]);
                        continue;
                    }
                }

                int im = (i - 1 + pts.Count) % pts.Count;
                int ip = (i + 1) % pts.Count;

                Point3d a = pts[im];
                Point3d b = pts[i];
                Point3d cpt = pts[ip];

                Point3d rp = new Point3d(
                    (a.X + b.X * 2.0 + cpt.X) * 0.25,
                    (a.Y + b.Y * 2.0 + cpt.Y) * 0.25,
                    (a.Z + b.Z * 2.0 + cpt.Z) * 0.25);

                result.Add(rp);
            }

            return result;
        }

        /// <summary>
        /// Samples 5 points (closed) or 4 points (open) including both ends, and reports a clash if
        /// any sample is closer than minDist to an existing curve whose box overlaps the inflated
        /// box.
        /// </summary>
        private static bool P13TooCloseToExisting(Curve c, List<Curve> existing, double minDist, double tol)
        {
            if (existing == null || existing.Count == 0) return false;

            BoundingBox cb = c.GetBoundingBox(true);
            cb.Inflate(minDist);

            List<Point3d> samples = P13SampleCurvePoints(c, c.IsClosed ? 5 : 4);

            for (int i = 0; i < existing.Count; i++)
            {
                Curve other = existing[i];
                if (other == null) continue;

                BoundingBox ob = other.GetBoundingBox(true);
                if (!P13BoxesOverlap(cb, ob)) continue;

                for (int s = 0; s < samples.Count; s++)
                {
                    double t;
                    if (!other.ClosestPoint(samples[s], out t)) continue;

                    Point3d p2 = other.PointAt(t);

                    if (p2.DistanceTo(samples[s]) < minDist)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Inclusive test, so boxes that only touch count as overlapping; an invalid box never
        /// overlaps.
        /// </summary>
        private static bool P13BoxesOverlap(BoundingBox a, BoundingBox b)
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
        /// Returns at least 3 evenly spaced points, with both domain ends included.
        /// </summary>
        private static List<Point3d> P13SampleCurvePoints(Curve c, int count)
        {
            List<Point3d> pts = new List<Point3d>();
            if (c == null) return pts;

            count = Math.Max(3, count);

            for (int i = 0; i < count; i++)
            {
                double u = count == 1 ? 0.5 : (double)i / (count - 1);
                double t = c.Domain.ParameterAt(u);
                pts.Add(c.PointAt(t));
            }

            return pts;
        }

        /// <summary>
        /// Too short means below the larger of minLen and 10*tol; a closed curve also fails if its
        /// absolute area is below minArea, but a failed area computation does not mark it tiny.
        /// </summary>
        private static bool P13IsTinyCurve(Curve c, double minLen, double minArea, double tol)
        {
            if (c == null || !c.IsValid) return true;

            double len;
            try { len = c.GetLength(); }
            catch { return true; }

            if (len < Math.Max(minLen, tol * 10.0)) return true;

            if (c.IsClosed)
            {
                AreaMassProperties amp = null;
                try { amp = AreaMassProperties.Compute(c); }
                catch { amp = null; }

                if (amp != null && Math.Abs(amp.Area) < minArea)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Unwraps an input item and turns it into closed curves according to its type, recursing
        /// into collections.
        /// </summary>
        private static void P13CollectCurves(object x, List<Curve> curves, double tol)
        {
            if (x == null || curves == null) return;

            object unwrapped = P13Unwrap(x);
            if (unwrapped == null) return;

            Curve curve = unwrapped as Curve;
            if (curve != null)
            {
                P13AddClosedCurve(curve, curves, tol);
                return;
            }

            if (unwrapped is Circle circle)
            {
                if (circle.IsValid)
                    P13AddClosedCurve(circle.ToNurbsCurve(), curves, tol);

                return;
            }

            if (unwrapped is Rectangle3d rect)
            {
                if (rect.IsValid)
                    P13AddClosedCurve(rect.ToNurbsCurve(), curves, tol);

                return;
            }

            if (unwrapped is Box box)
            {
                if (box.IsValid)
                {
                    // A box becomes a Brep, and its boundary is taken the way any Brep's is.
                    Brep brep = box.ToBrep();
                    if (brep != null)
                        P13CollectBrepBoundaries(brep, curves, tol);
                }

                return;
            }

            if (unwrapped is Polyline pl)
            {
                if (pl.IsValid)
                    P13AddClosedCurve(new PolylineCurve(pl), curves, tol);

                return;
            }

            if (unwrapped is Line line)
            {
                if (line.IsValid)
                    P13AddClosedCurve(new LineCurve(line), curves, tol);

                return;
            }

            if (unwrapped is Arc arc)
            {
                if (arc.IsValid)
                    P13AddClosedCurve(new ArcCurve(arc), curves, tol);

                return;
            }

            if (unwrapped is Ellipse ellipse)
            {
                if (ellipse.IsValid)
                    P13AddClosedCurve(ellipse.ToNurbsCurve(), curves, tol);

                return;
            }

            Brep brep2 = unwrapped as Brep;
            if (brep2 != null)
            {
                P13CollectBrepBoundaries(brep2, curves, tol);
                return;
            }

            BrepFace face = unwrapped as BrepFace;
            if (face != null)
            {
                Brep b = face.DuplicateFace(false);
                if (b != null)
                    P13CollectBrepBoundaries(b, curves, tol);

                return;
            }

            Surface surface = unwrapped as Surface;
            if (surface != null)
            {
                Brep b = surface.ToBrep();
                if (b != null)
                    P13CollectBrepBoundaries(b, curves, tol);

                return;
            }

            Extrusion ex = unwrapped as Extrusion;
            if (ex != null)
            {
                // An Extrusion is handled as a Surface and converted to a Brep.
                Brep b = ((Surface)ex).ToBrep();
                if (b != null)
                    P13CollectBrepBoundaries(b, curves, tol);

                return;
            }

            Mesh mesh = unwrapped as Mesh;
            if (mesh != null)
            {
                P13CollectMeshBoundaries(mesh, curves, tol);
                return;
            }

            Grasshopper.Kernel.Types.GH_Circle ghCircle = unwrapped as Grasshopper.Kernel.Types.GH_Circle;
            if (ghCircle != null)
            {
                if (ghCircle.Value.IsValid)
                    P13AddClosedCurve(ghCircle.Value.ToNurbsCurve(), curves, tol);

                return;
            }

            Grasshopper.Kernel.Types.GH_Rectangle ghRect = unwrapped as Grasshopper.Kernel.Types.GH_Rectangle;
            if (ghRect != null)
            {
                if (ghRect.Value.IsValid)
                    P13AddClosedCurve(ghRect.Value.ToNurbsCurve(), curves, tol);

                return;
            }

            Grasshopper.Kernel.Types.GH_Box ghBox = unwrapped as Grasshopper.Kernel.Types.GH_Box;
            if (ghBox != null)
            {
                if (ghBox.Value.IsValid)
                {
                    Brep brep = ghBox.Value.ToBrep();
                    if (brep != null)
                        P13CollectBrepBoundaries(brep, curves, tol);
                }

                return;
            }

            // Goo that is not one of the types above is tried as a curve, circle, rectangle and
            // box, in that order, and the first cast that works wins.
            Grasshopper.Kernel.Types.IGH_Goo goo = unwrapped as Grasshopper.Kernel.Types.IGH_Goo;
            if (goo != null)
            {
                Curve cCurve;
                if (goo.CastTo<Curve>(out cCurve) && cCurve != null && cCurve.IsValid)
                {
                    P13AddClosedCurve(cCurve, curves, tol);
                    return;
                }

                Circle cCircle;
                if (goo.CastTo<Circle>(out cCircle) && cCircle.IsValid)
                {
                    P13AddClosedCurve(cCircle.ToNurbsCurve(), curves, tol);
                    return;
                }

                Rectangle3d cRect;
                if (goo.CastTo<Rectangle3d>(out cRect) && cRect.IsValid)
                {
                    P13AddClosedCurve(cRect.ToNurbsCurve(), curves, tol);
                    return;
                }

                Box cBox;
                if (goo.CastTo<Box>(out cBox) && cBox.IsValid)
                {
                    Brep b = cBox.ToBrep();
                    if (b != null)
                        P13CollectBrepBoundaries(b, curves, tol);

                    return;
                }
            }

            IEnumerable enumerable = unwrapped as IEnumerable;
            // Strings are excluded because a string is an IEnumerable of characters.
            if (enumerable != null && !(unwrapped is string))
            {
                foreach (object sub in enumerable)
                    P13CollectCurves(sub, curves, tol);
            }
        }

        /// <summary>
        /// Copies the input, tries to close it, and keeps it only if it is closed and longer than
        /// 4*tol.
        /// </summary>
        private static void P13AddClosedCurve(Curve input, List<Curve> curves, double tol)
        {
            if (input == null || !input.IsValid || curves == null) return;

            Curve c = input.DuplicateCurve();
            if (c == null || !c.IsValid) return;

            if (!c.IsClosed)
            {
                try { c.MakeClosed(tol); } catch { }
            }

            if (!c.IsClosed) return;
            if (c.GetLength() <= tol * 4.0) return;

            curves.Add(c);
        }

        /// <summary>
        /// Prefers joined naked edges. A closed Brep such as a box has none, so the outer loop of
        /// its largest face is used instead, and the first face wins a tie in area. Joined edge
        /// curves are the last fallback.
        /// </summary>
        private static void P13CollectBrepBoundaries(Brep brep, List<Curve> curves, double tol)
        {
            if (brep == null || !brep.IsValid || curves == null) return;

            Curve[] naked = null;
            try { naked = brep.DuplicateNakedEdgeCurves(true, true); }
            catch { naked = null; }

            if (naked != null && naked.Length > 0)
            {
                P13AddJoinedCurves(naked, curves, tol);
                return;
            }

            int bestFace = -1;
            double bestArea = -1.0;

            for (int i = 0; i < brep.Faces.Count; i++)
            {
                Brep faceBrep = null;
                try { faceBrep = brep.Faces[i].DuplicateFace(false); }
                catch { faceBrep = null; }

                if (faceBrep == null || !faceBrep.IsValid) continue;

                AreaMassProperties amp = null;
                try { amp = AreaMassProperties.Compute(faceBrep); }
                catch { amp = null; }

                if (amp != null && amp.Area > bestArea)
                {
                    bestArea = amp.Area;
                    bestFace = i;
                }
            }

            if (bestFace >= 0)
            {
                BrepFace face = brep.Faces[bestFace];

                for (int i = 0; i < face.Loops.Count; i++)
                {
                    BrepLoop loop = face.Loops[i];
                    if (loop == null) continue;

                    if (loop.LoopType != BrepLoopType.Outer)
                        continue;

                    Curve c = null;
                    try { c = loop.To3dCurve(); }
                    catch { c = null; }

                    if (c != null && c.IsValid)
                        P13AddClosedCurve(c, curves, tol);
                }

                return;
            }

            Curve[] edges = null;
            try { edges = brep.DuplicateEdgeCurves(true); }
            catch { edges = null; }

            if (edges != null && edges.Length > 0)
                P13AddJoinedCurves(edges, curves, tol);
        }

        /// <summary>
        /// Joins with a 4*tol gap; if the join fails or returns nothing, each input curve is tried
        /// on its own.
        /// </summary>
        private static void P13AddJoinedCurves(Curve[] input, List<Curve> curves, double tol)
        {
            if (input == null || input.Length == 0 || curves == null) return;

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
                    P13AddClosedCurve(joined[i], curves, tol);

                return;
            }

            for (int i = 0; i < input.Length; i++)
                P13AddClosedCurve(input[i], curves, tol);
        }

        /// <summary>
        /// Each naked-edge polyline of the mesh becomes a candidate boundary, so a closed mesh
        /// yields nothing.
        /// </summary>
        private static void P13CollectMeshBoundaries(Mesh mesh, List<Curve> curves, double tol)
        {
            if (mesh == null || !mesh.IsValid || curves == null) return;

            Polyline[] poly = null;
            try { poly = mesh.GetNakedEdges(); }
            catch { poly = null; }

            if (poly == null || poly.Length == 0) return;

            for (int i = 0; i < poly.Length; i++)
            {
                Polyline pl = poly[i];
                if (!pl.IsValid) continue;

                P13AddClosedCurve(new PolylineCurve(pl), curves, tol);
            }
        }

        // ---------------- generic helpers ----------------

        private static object P13Unwrap(object x)
        {
            if (x == null) return null;

            Grasshopper.Kernel.Types.GH_ObjectWrapper wrapper =
                x as Grasshopper.Kernel.Types.GH_ObjectWrapper;

            if (wrapper != null)
                return P13Unwrap(wrapper.Value);

            Grasshopper.Kernel.Types.IGH_Goo goo =
                x as Grasshopper.Kernel.Types.IGH_Goo;

            if (goo != null)
            {
                try
                {
                    object script = goo.ScriptVariable();
                    if (script != null && !object.ReferenceEquals(script, x))
                        return P13Unwrap(script);
                }
                catch
                {
                }
            }

            return x;
        }

        /// <summary>
        /// Moves end parameters strictly inside the domain by eps = max(tol*0.01, domain*1e-7); for
        /// a domain of 0..10 with tol 0.01, eps is 0.0001.
        /// </summary>
        private static double P13NormalizeParameterInsideDomain(Curve c, double t, double tol)
        {
            if (c == null) return t;

            double t0 = c.Domain.T0;
            double t1 = c.Domain.T1;
            double dom = t1 - t0;

            if (dom <= RhinoMath.ZeroTolerance) return t;

            double eps = Math.Max(tol * 0.01, dom * 1.0e-7);

            if (t <= t0) return t0 + eps;
            if (t >= t1) return t1 - eps;

            return t;
        }

        /// <summary>
        /// Moves the seam to 13.7% of the domain; failures are ignored and leave the curve
        /// unchanged.
        /// </summary>
        private static void P13MoveClosedCurveSeam(Curve c)
        {
            if (c == null || !c.IsValid || !c.IsClosed) return;

            try
            {
                double tSeam = c.Domain.ParameterAt(0.137);
                c.ChangeClosedCurveSeam(tSeam);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Linear scan, so inserting n values costs O(n²); this stays small because intersection
        /// counts are small.
        /// </summary>
        private static void P13AddUnique(List<double> values, double value, double tolerance)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (Math.Abs(values[i] - value) <= tolerance)
                    return;
            }

            values.Add(value);
        }

        /// <summary>
        /// Deterministic pseudo-random value in [0, 1): the fractional part of a weighted sine and
        /// cosine sum of the three integers.
        /// </summary>
        private static double P13Hash(int a, int b, int c)
        {
            double v = Math.Abs(
                Math.Sin(a * 0.000123 + b * 12.9898 + c * 78.233) * 43758.5453 +
                Math.Cos(a * 0.000217 + b * 39.3467 + c * 11.135) * 24634.6345);

            return v - Math.Floor(v);
        }

        /// <summary>
        /// Returns the active document's absolute tolerance, or 0.01 when there is no document or
        /// the tolerance is not positive.
        /// </summary>
        private static double P13DocTol()
        {
            try
            {
                Rhino.RhinoDoc doc = Rhino.RhinoDoc.ActiveDoc;
                if (doc != null && doc.ModelAbsoluteTolerance > RhinoMath.ZeroTolerance)
                    return doc.ModelAbsoluteTolerance;
            }
            catch
            {
            }

            return 0.01;
        }

        private static double P13Clamp01(double v)
        {
            if (v < 0.0) return 0.0;
            if (v > 1.0) return 1.0;
            return v;
        }

        /// <summary>
        /// t is not clamped here, so values outside 0..1 extrapolate.
        /// </summary>
        private static double P13Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Pairs a boundary curve with its bounding box inflated by 2*tol, which is used to reject
        /// far points and curves quickly.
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

        /// <summary>
        /// Fixed identifier that Grasshopper uses to match this component in saved definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("39571796-1C96-43C4-8E86-88F718C4C261");
    }
}

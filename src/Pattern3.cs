/*
 * Generates a grid of stretched star polygons, with inset copies and spokes, inside closed planar
 * boundary curves as a Grasshopper component. SolveInstance reads the inputs and hands them to
 * Execute. Execute closes and filters the boundaries, maps them from the first curve's plane onto
 * world XY, and lays stars on a square grid over their combined box. Each star curve is then split
 * at its boundary crossings, and pieces that lie inside the region under an even-odd rule are kept
 * and mapped back. A second group of helpers turns points of many geometry types into closed
 * boundary curves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Grasshopper.Kernel.Types;

namespace CncPath
{
    public class Pattern3 : GH_Component
    {
        public Pattern3()
            : base(
                "Pattern3",
                "P3",
                "Generates pattern 3 inside closed planar boundaries.",
                "CNC.Path",
                "Pattern")
        {
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return IconLoader.Load(base.GetType());
            }
        }

        /// <summary>
        /// Grasshopper stores this id in saved definitions to find the component again, so it must
        /// stay constant once released.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("449CA730-EE58-50E6-AB12-46F0FFA07DE2"); }
        }


        /// <summary>
        /// Boundary is generic so that any geometry can be connected; Density and Mode are clamped
        /// later, so values outside 0..1 act like the nearest end.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Boundary",
                "B",
                "Closed planar boundary curves that limit the generated pattern.",
                GH_ParamAccess.list);

            pManager.AddNumberParameter(
                "Density",
                "D",
                "Pattern density from 0 to 1.",
                GH_ParamAccess.item,
                0.3);

            pManager.AddNumberParameter(
                "Mode",
                "M",
                "Pattern variation from 0 to 1.",
                GH_ParamAccess.item,
                0.5);

            // Any value can arrive here; Execute raises it to at least 4 and rounds odd values
            // down, for example 7 becomes 6 and 3 becomes 4.
            pManager.AddIntegerParameter(
                "Sides",
                "S",
                "Even side count used by this pattern where applicable.",
                GH_ParamAccess.item,
                6);
        }


        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter(
                "Curves",
                "C",
                "Generated pattern curves clipped inside the boundaries.",
                GH_ParamAccess.list);
        }


        /// <summary>
        /// With no Boundary data the solve stops and no output is set. A missing optional input
        /// leaves its local default in place.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<object> Boundary = new List<object>();

            double Density = 0.3;
            double Mode = 0.5;

            int Sides = 6;

            if (!DA.GetDataList(0, Boundary)) return;
            DA.GetData(1, ref Density);
            DA.GetData(2, ref Mode);
            DA.GetData(3, ref Sides);

            List<Curve> outCurves = Execute(Boundary, Density, Mode, Sides);

            DA.SetDataList(0, outCurves);
        }


        /// <summary>
        /// Pairs a boundary curve with its bounding box, widened by twice the tolerance. The box
        /// acts as a cheap prefilter for overlap and containment tests, and a boundary whose box is
        /// invalid is left out of the list in Execute.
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
        /// Runs the whole pipeline: gather boundaries, map to world XY, lay out stars, trim, then
        /// map back. Any stage that ends up empty returns the empty result rather than throwing.
        /// </summary>
        private static List<Curve> Execute(
            List<object> Boundary,
            double Density,
            double Mode,
            int Sides)
        {
            List<Curve> result = new List<Curve>();

            List<Curve> rawInputCurves = new List<Curve>();

            // The shown code only reads rawInputCurves back after this call; if the list stays
            // empty, no curves are produced.
            PatternInput.CollectPlanarBoundaries(Boundary, rawInputCurves, P3DocTol());

            if (rawInputCurves.Count == 0) return result;

            double tol = P3DocTol();
            // Guards against a zero or tiny tolerance, which would make the length filters and the
            // intersection tolerances meaningless.
            if (tol <= RhinoMath.ZeroTolerance)
                tol = 0.001;

            List<Curve> inputClosed = new List<Curve>();

            for (int i = 0; i < rawInputCurves.Count; i++)
            {
                Curve c = rawInputCurves[i];

                if (c == null || !c.IsValid)
                    continue;

                // The work is done on a copy, so MakeClosed never changes the caller's geometry.
                Curve dup = c.DuplicateCurve();

                if (dup == null || !dup.IsValid)
                    continue;

                if (!dup.IsClosed)
                {
                    // MakeClosed can fail or throw on odd input. The IsClosed check below decides
                    // either way, so failures are swallowed here.
                    try { dup.MakeClosed(tol); } catch { }
                }

                if (!dup.IsClosed)
                    continue;

                // Curves no longer than four tolerances are dropped, for example anything of 0.004
                // or less at the 0.001 fallback tolerance.
                if (dup.GetLength() <= tol * 4.0)
                    continue;

                inputClosed.Add(dup);
            }

            if (inputClosed.Count == 0) return result;

            if (Sides < 4) Sides = 4;
            // Clearing bit 0 rounds odd counts down to even, and the step before keeps the result
            // at 4 or more.
            if ((Sides & 1) == 1) Sides -= 1;

            double density = P3Clamp01(Density);
            // Mode is eased with smoothstep, so the thresholds in P3AddInteriorUniform apply to
            // the eased value. Raw 0.5 stays 0.5, while raw 0.25 becomes about 0.156.
            double mode01 = P3SmoothStep01(P3Clamp01(Mode));

            Plane sourcePlane;

            // Only the first closed curve defines the working plane. Every other boundary is
            // mapped with the same transform.
            if (!P3TryCurvePlane(inputClosed[0], tol, out sourcePlane))
                return result;

            // The forward transform puts the source plane on world XY so that all grid,
            // containment and box work can use plain X and Y. The inverse is applied to each
            // output curve at the end.
            Transform localToWorldXY = Transform.PlaneToPlane(sourcePlane, Plane.WorldXY);
            Transform worldXYToOriginal = Transform.PlaneToPlane(Plane.WorldXY, sourcePlane);

            List<Curve> localBoundaryCurves = new List<Curve>();

            for (int i = 0; i < inputClosed.Count; i++)
            {
                Curve c = inputClosed[i].DuplicateCurve();

                if (c == null || !c.IsValid)
                    continue;

                c.Transform(localToWorldXY);

                if (c == null || !c.IsValid)
                    continue;

                if (!c.IsClosed)
                {
                    try { c.MakeClosed(tol); } catch { }
                }

                if (!c.IsClosed)
                    continue;

                // Every boundary's seam is moved to the same fraction of its domain.
                P3MoveClosedCurveSeam(c);

                localBoundaryCurves.Add(c);
            }

            if (localBoundaryCurves.Count == 0) return result;

            List<BoundaryItem> boundaries = new List<BoundaryItem>();

            for (int i = 0; i < localBoundaryCurves.Count; i++)
            {
                BoundaryItem item = new BoundaryItem(localBoundaryCurves[i], tol);
                if (item.Box.IsValid) boundaries.Add(item);
            }

            if (boundaries.Count == 0) return result;

            // Union of all boundary boxes, already widened by tolerance, in local XY. It sets both
            // the grid extent and the cell size.
            BoundingBox totalBox = BoundingBox.Empty;

            for (int i = 0; i < boundaries.Count; i++)
            {
                BoundingBox bb = boundaries[i].Box;
                if (!bb.IsValid) continue;

                if (!totalBox.IsValid)
                    totalBox = bb;
                else
                    totalBox.Union(bb);
            }

            if (!totalBox.IsValid) return result;

            double localW = totalBox.Max.X - totalBox.Min.X;
            double localH = totalBox.Max.Y - totalBox.Min.Y;

            if (localW <= tol || localH <= tol) return result;

            // Density 0..1 maps linearly to 4..60 cells across the shorter side. Density 0.3 gives
            // 4 + 56 * 0.3 = 20.8, which rounds to 21.
            int gridCount = (int)Math.Round(P3Lerp(4.0, 60.0, density));
            if (gridCount < 2) gridCount = 2;

            // The cell is square and based on the smaller extent. For a 100 by 50 box with 21
            // cells, cell = 50 / 21 ≈ 2.381.
            double cell = Math.Min(localW, localH) / gridCount;

            if (cell <= tol) return result;

            double rOuter = cell * 0.5;
            double innerMin = 0.12;
            double innerSafeMaxGeom = P3SafeInnerMax(Sides);
            // The inner radius ratio runs from 0.12 to the side-dependent cap, eased by mode01 to
            // the power 0.35. For Sides 6 and mode01 0.5: 0.5^0.35 ≈ 0.785, so innerRatio ≈ 0.12 +
            // 0.40 * 0.785 ≈ 0.434.
            double innerRatio = P3Lerp(innerMin, innerSafeMaxGeom, Math.Pow(mode01, 0.35));
            // The vertical stretch lets the star's highest point reach rOuter. For Sides 6 this
            // gives about 1.155.
            double scaleY = P3ComputeScaleYForTouch(rOuter, innerRatio, Sides);

            // Three extra cells pad the count beyond the box, and the loops below run inclusive to
            // countX and countY. With width 100 and cell 2.381 that is ceil(42) + 3 = 45, so 46
            // columns.
            int countX = Math.Max(1, (int)Math.Ceiling(localW / cell) + 3);
            int countY = Math.Max(1, (int)Math.Ceiling(localH / cell) + 3);

            // The grid starts one cell below and left of the box, so stars clipped by the boundary
            // edge are still generated.
            Point3d origin = new Point3d(
                totalBox.Min.X - cell,
                totalBox.Min.Y - cell,
                0.0);

            List<Curve> rawLocal = new List<Curve>((countX + 1) * (countY + 1) * 4);

            for (int iy = 0; iy <= countY; iy++)
            {
                for (int ix = 0; ix <= countX; ix++)
                {
                    Point3d center = origin +
                        Vector3d.XAxis * (ix * cell) +
                        Vector3d.YAxis * (iy * cell);

                    // This conservative box uses 1.4 times the radius, with the Y stretch applied,
                    // to skip cells whose star cannot reach the boundary region.
                    BoundingBox cellBox = new BoundingBox(
                        new Point3d(center.X - rOuter * 1.4, center.Y - rOuter * scaleY * 1.4, 0.0),
                        new Point3d(center.X + rOuter * 1.4, center.Y + rOuter * scaleY * 1.4, 0.0));

                    if (!P3BoxesOverlap(cellBox, totalBox, tol))
                        continue;

                    Polyline star;

                    if (!P3MakeStarPolylineXYStretchY(center, rOuter, innerRatio, Sides, scaleY, out star))
                        continue;

                    rawLocal.Add(new PolylineCurve(star));

                    // The inset is 0.18 to 0.34 of rOuter, growing with mode01. At mode01 0.5 each
                    // vertex moves 0.26 * rOuter toward the center.
                    Polyline inner = P3InsetPolyline(star, center, rOuter * P3Lerp(0.18, 0.34, mode01));

                    // Spokes pair star and inset vertices by index, so they are added only when
                    // both polylines have the same vertex count.
                    if (inner.IsValid && inner.IsClosed && inner.Count == star.Count)
                    {
                        rawLocal.Add(new PolylineCurve(inner));
                        P3AddInteriorUniform(rawLocal, star, inner, mode01);
                    }
                }
            }

            List<Curve> clippedLocal = new List<Curve>(rawLocal.Count * 2);

            for (int i = 0; i < rawLocal.Count; i++)
            {
                // Trimming happens in local XY, against the boundaries that were mapped into the
                // same frame.
                List<Curve> parts = P3TrimCurveToBoundary(rawLocal[i], boundaries, tol);

                if (parts != null && parts.Count > 0)
                    clippedLocal.AddRange(parts);
            }

            for (int i = 0; i < clippedLocal.Count; i++)
            {
                Curve c = clippedLocal[i];

                if (c == null || !c.IsValid)
                    continue;

                // Pieces that are too short after trimming are discarded before the transform back
                // to the source plane.
                if (c.GetLength() <= tol * 4.0)
                    continue;

                c.Transform(worldXYToOriginal);
                result.Add(c);
            }

            return result;
        }


        /// <summary>
        /// Adds straight spokes from each star vertex to the matching inset vertex. Even indices
        /// are the outer tips and odd ones the inner corners. Tip spokes are always added, and
        /// mode01 decides how many inner-corner spokes follow.
        /// </summary>
        private static void P3AddInteriorUniform(
            List<Curve> raw,
            Polyline outer,
            Polyline inner,
            double mode01)
        {
            // The polylines repeat the first point at the end, so oc is the number of distinct
            // vertices, twice the side count.
            int oc = outer.Count - 1;

            if (oc < 8)
                return;

            for (int i = 0; i < oc; i += 2)
            {
                raw.Add(new LineCurve(outer[i], inner[i]));
            }

            // From mode01 0.55 upward, every inner corner gets a spoke as well.
            if (mode01 >= 0.55)
            {
                for (int i = 1; i < oc; i += 2)
                {
                    raw.Add(new LineCurve(outer[i], inner[i]));
                }

                return;
            }

            // Between 0.25 and 0.55 only an evenly spaced subset of inner corners gets spokes;
            // below 0.25 only the tips have them.
            if (mode01 >= 0.25)
            {
                int every = 2;

                if (oc >= 24) every = 4;
                if (oc >= 40) every = 6;

                int edgeCount = oc / 2;
                // For Sides 6: oc = 12, edgeCount = 6, every = 2, step = 3, so h = 0 and 3 give
                // spokes at inner corners 1 and 7. For Sides 12: every = 4 and step = 3, giving
                // corners 1, 7, 13 and 19.
                int step = Math.Max(1, edgeCount / every);

                for (int h = 0; h < edgeCount; h += step)
                {
                    int i = 1 + 2 * h;
                    if (i >= oc) i -= oc;

                    raw.Add(new LineCurve(outer[i], inner[i]));
                }
            }
        }


        /// <summary>
        /// Upper limit for innerRatio by side count. Fewer sides get a smaller cap, and anything
        /// above 12 sides uses 0.74.
        /// </summary>
        private static double P3SafeInnerMax(int sidesEven)
        {
            if (sidesEven <= 4) return 0.45;
            if (sidesEven <= 6) return 0.52;
            if (sidesEven <= 8) return 0.60;
            if (sidesEven <= 10) return 0.66;
            if (sidesEven <= 12) return 0.70;
            return 0.74;
        }


        /// <summary>
        /// Walks the same vertices P3MakeStarPolylineXYStretchY builds and finds the largest |y|
        /// offset. It then returns the factor that lifts that offset to rOuter, clamped to 1..1.25.
        /// For Sides 4, a tip sits at 90°, so maxAbsY = rOuter and the factor is 1. For Sides 6,
        /// the highest tips are at 60°, so maxAbsY ≈ 0.866 rOuter and the factor ≈ 1.155.
        /// </summary>
        private static double P3ComputeScaleYForTouch(double rOuter, double innerRatio, int sidesEven)
        {
            int T = sidesEven * 2;
            double maxAbsY = 0.0;

            for (int i = 0; i < T; i++)
            {
                double a = 2.0 * Math.PI * i / T;
                double r = (i % 2 == 0) ? rOuter : (rOuter * innerRatio);
                double y = Math.Abs(Math.Sin(a) * r);

                if (y > maxAbsY)
                    maxAbsY = y;
            }

            // Guards the division for a zero radius.
            if (maxAbsY <= RhinoMath.ZeroTolerance)
                return 1.0;

            double scaleY = rOuter / maxAbsY;

            if (scaleY < 1.0) scaleY = 1.0;
            if (scaleY > 1.25) scaleY = 1.25;

            return scaleY;
        }


        /// <summary>
        /// Builds a closed star with 2 * sidesEven vertices, alternating between rOuter at even
        /// indices and rOuter * innerRatio at odd ones, starting at angle 0 on +X. Y offsets are
        /// then scaled about the center. The result lies in the Z = 0 plane.
        /// </summary>
        private static bool P3MakeStarPolylineXYStretchY(
            Point3d center,
            double rOuter,
            double innerRatio,
            int sidesEven,
            double scaleY,
            out Polyline starPl)
        {
            starPl = new Polyline();

            int T = sidesEven * 2;
            var pts = new List<Point3d>(T + 1);

            for (int i = 0; i < T; i++)
            {
                double a = 2.0 * Math.PI * i / T;
                double r = (i % 2 == 0) ? rOuter : (rOuter * innerRatio);

                double x = center.X + Math.Cos(a) * r;
                double y = center.Y + Math.Sin(a) * r;

                y = center.Y + (y - center.Y) * scaleY;

                pts.Add(new Point3d(x, y, 0.0));
            }

            // Repeating the first point closes the polyline; the inset and spoke code rely on this
            // layout.
            pts.Add(pts[0]);

            var pl = new Polyline(pts);

            if (!pl.IsValid || pl.Count < 4)
                return false;

            starPl = pl;
            return true;
        }


        /// <summary>
        /// Moves each distinct vertex straight toward the center by the inset distance, clamped at
        /// zero, so a vertex closer than the inset lands on the center. The vertex order and count
        /// are kept, which the spoke pairing needs.
        /// </summary>
        private static Polyline P3InsetPolyline(Polyline pl, Point3d center, double inset)
        {
            int end = pl.Count - 1;

            var pts = new List<Point3d>(end + 1);

            for (int i = 0; i < end; i++)
            {
                Vector3d v = pl[i] - center;
                double len = v.Length;

                // A vertex on the center has no direction to move in, so it is copied unchanged.
                if (len <= RhinoMath.ZeroTolerance)
                {
                    pts.Add(pl[i]);
                    continue;
                }

                double newLen = Math.Max(0.0, len - inset);
                v.Unitize();

                pts.Add(center + v * newLen);
            }

            pts.Add(pts[0]);

            return new Polyline(pts);
        }


        /// <summary>
        /// Splits the curve at every parameter where it meets a boundary. The domain ends are
        /// always split points. Each span between neighbouring splits is kept when its midpoint
        /// lies inside the region and it passes the length and five-sample checks. Each kept span
        /// comes back as a separate curve.
        /// </summary>
        private static List<Curve> P3TrimCurveToBoundary(Curve c, List<BoundaryItem> boundaries, double tol)
        {
            List<Curve> result = new List<Curve>();

            if (c == null || !c.IsValid)
                return result;

            if (boundaries == null || boundaries.Count == 0)
                return result;

            Curve sc = c.DuplicateCurve();

            if (sc == null || !sc.IsValid)
                return result;

            if (sc.IsClosed)
                P3MoveClosedCurveSeam(sc);

            BoundingBox cb = sc.GetBoundingBox(true);

            if (!cb.IsValid)
                return result;

            cb.Inflate(tol * 2.0);

            List<double> splits = new List<double>();

            splits.Add(sc.Domain.T0);
            splits.Add(sc.Domain.T1);

            for (int bi = 0; bi < boundaries.Count; bi++)
            {
                BoundaryItem b = boundaries[bi];

                if (b == null || b.Curve == null || !b.Curve.IsValid)
                    continue;

                // Boundaries whose widened box does not touch the curve's box are skipped before
                // the costly intersection call.
                if (!P3BoxesOverlap(cb, b.Box, tol))
                    continue;

                CurveIntersections ci = Intersection.CurveCurve(sc, b.Curve, tol, tol);

                if (ci == null || ci.Count == 0)
                    continue;

                for (int i = 0; i < ci.Count; i++)
                {
                    if (ci[i] == null)
                        continue;

                    if (ci[i].IsPoint)
                    {
                        double raw = ci[i].ParameterA;
                        // A hit at or beyond a domain end is pulled just inside the domain, so it
                        // does not create a second zero-length span at that end.
                        double t = P3NormalizeParameterInsideDomain(sc, raw, tol);
                        P3AddUnique(splits, t, tol * 0.01);
                    }
                    else if (ci[i].IsOverlap)
                    {
                        // Both ends of an overlap become split points. The span between them is
                        // then kept or dropped by the midpoint test like any other.
                        double rawA = ci[i].OverlapA.T0;
                        double rawB = ci[i].OverlapA.T1;

                        double a = P3NormalizeParameterInsideDomain(sc, rawA, tol);
                        double bb = P3NormalizeParameterInsideDomain(sc, rawB, tol);

                        P3AddUnique(splits, a, tol * 0.01);
                        P3AddUnique(splits, bb, tol * 0.01);
                    }
                }
            }

            // Sorting before deduplication lets near-equal parameters from different boundaries
            // merge into one. The tolerance is 1% of the model tolerance.
            splits.Sort();

            List<double> unique = new List<double>();

            for (int i = 0; i < splits.Count; i++)
                P3AddUnique(unique, splits[i], tol * 0.01);

            for (int i = 0; i < unique.Count - 1; i++)
            {
                double ta = unique[i];
                double tb = unique[i + 1];

                if (Math.Abs(tb - ta) <= tol * 0.01)
                    continue;

                // Between two neighbouring splits the curve does not cross any boundary, so one
                // midpoint decides the whole span. The sample check below is an extra guard.
                double tm = (ta + tb) * 0.5;
                Point3d pm = sc.PointAt(tm);

                if (!P3InsideRegion(pm, boundaries, tol))
                    continue;

                Curve part = null;

                try
                {
                    // Trim may throw or return null on degenerate spans; either case just skips
                    // the span.
                    part = sc.Trim(ta, tb);
                }
                catch
                {
                    part = null;
                }

                if (part == null || !part.IsValid)
                    continue;

                if (part.GetLength() <= tol * 4.0)
                    continue;

                if (!P3CurveSamplesInside(part, boundaries, tol))
                    continue;

                result.Add(part);
            }

            return result;
        }


        /// <summary>
        /// Samples five points at 10%, 30%, 50%, 70% and 90% of the domain, avoiding the ends that
        /// lie on the boundary. The piece passes if at least four of them are inside, which
        /// tolerates one near-boundary miss.
        /// </summary>
        private static bool P3CurveSamplesInside(Curve c, List<BoundaryItem> boundaries, double tol)
        {
            if (c == null || !c.IsValid)
                return false;

            int samples = 5;
            int good = 0;

            double t0 = c.Domain.T0;
            double t1 = c.Domain.T1;

            for (int i = 0; i < samples; i++)
            {
                double u = (i + 0.5) / samples;
                double t = t0 + (t1 - t0) * u;
                Point3d p = c.PointAt(t);

                if (P3InsideRegion(p, boundaries, tol))
                    good++;
            }

            return good >= samples - 1;
        }


        /// <summary>
        /// Even-odd containment over all boundaries: a point inside an outer loop and also inside a
        /// hole loop counts 2 and is outside. A point coincident with any boundary is reported
        /// inside at once, so pieces running along a boundary survive.
        /// </summary>
        private static bool P3InsideRegion(Point3d p, List<BoundaryItem> boundaries, double tol)
        {
            int insideCount = 0;

            for (int i = 0; i < boundaries.Count; i++)
            {
                BoundaryItem b = boundaries[i];

                if (b == null || b.Curve == null || !b.Curve.IsValid)
                    continue;

                // This cheap box rejection skips the exact Contains call for boundaries far from
                // the point.
                if (b.Box.IsValid)
                {
                    if (p.X < b.Box.Min.X - tol) continue;
                    if (p.X > b.Box.Max.X + tol) continue;
                    if (p.Y < b.Box.Min.Y - tol) continue;
                    if (p.Y > b.Box.Max.Y + tol) continue;
                }

                // Containment is tested in world XY, which matches the local frame all boundaries
                // were mapped into.
                PointContainment pc = b.Curve.Contains(p, Plane.WorldXY, tol);

                if (pc == PointContainment.Coincident)
                    return true;

                if (pc == PointContainment.Inside)
                    insideCount++;
            }

            return (insideCount % 2) == 1;
        }


        /// <summary>
        /// Tries the curve's own plane first. If that fails or throws, it fits a plane through 32
        /// samples spread evenly from start to end, inclusive. The fit is accepted only if no
        /// sample deviates more than ten tolerances, for example 0.01 at the 0.001 fallback.
        /// </summary>
        private static bool P3TryCurvePlane(Curve c, double tol, out Plane pl)
        {
            pl = Plane.Unset;

            if (c == null || !c.IsValid)
                return false;

            try
            {
                if (c.TryGetPlane(out pl, tol) && pl.IsValid)
                    return true;
            }
            catch { }

            var pts = new List<Point3d>();
            int N = 32;

            double t0 = c.Domain.T0;
            double t1 = c.Domain.T1;

            for (int i = 0; i < N; i++)
            {
                double t = t0 + (t1 - t0) * (i / (double)(N - 1));
                pts.Add(c.PointAt(t));
            }

            Plane fit;
            double maxDeviation;

            if (Plane.FitPlaneToPoints(pts, out fit, out maxDeviation) != PlaneFitResult.Success)
                return false;

            if (maxDeviation > tol * 10.0)
                return false;

            pl = fit;
            return pl.IsValid;
        }


        /// <summary>
        /// Turns one input item into closed boundary curves appended to the list. Wrappers are
        /// unwrapped first, then known types are matched in a fixed order: curves and curve-like
        /// structs are closed directly, solids and surfaces go through their Brep edges, and meshes
        /// through their naked edges. After that, goo casts are tried, and finally enumerables are
        /// walked recursively. The first match returns, so a value is handled by one branch only.
        /// </summary>
        private static void P3CollectCurves(object x, List<Curve> curves)
        {
            if (x == null || curves == null) return;

            double tol = P3DocTol();
            object u = P3Unwrap(x);

            if (u == null) return;

            Curve crv = u as Curve;

            if (crv != null)
            {
                P3AddClosedCurve(crv, curves, tol);
                return;
            }

            if (u is Circle)
            {
                Circle circle = (Circle)u;

                if (circle.IsValid)
                    P3AddClosedCurve(circle.ToNurbsCurve(), curves, tol);

                return;
            }

            if (u is Rectangle3d)
            {
                Rectangle3d rectangle = (Rectangle3d)u;

                if (rectangle.IsValid)
                    P3AddClosedCurve(rectangle.ToNurbsCurve(), curves, tol);

                return;
            }

            if (u is Box)
            {
                Box box = (Box)u;

                if (box.IsValid)
                {
                    Brep brep = box.ToBrep();

                    if (brep != null)
                        P3CollectBrepBoundaries(brep, curves, tol);
                }

                return;
            }

            if (u is Polyline)
            {
                Polyline pl = (Polyline)u;

                if (pl.IsValid)
                    P3AddClosedCurve(new PolylineCurve(pl), curves, tol);

                return;
            }

            if (u is Line)
            {
                Line ln = (Line)u;

                // A single line is passed on like the others, but P3AddClosedCurve drops it unless
                // MakeClosed manages to close it.
                if (ln.IsValid)
                    P3AddClosedCurve(new LineCurve(ln), curves, tol);

                return;
            }

            if (u is Arc)
            {
                Arc arc = (Arc)u;

                if (arc.IsValid)
                    P3AddClosedCurve(new ArcCurve(arc), curves, tol);

                return;
            }

            if (u is Ellipse)
            {
                Ellipse ellipse = (Ellipse)u;

                if (ellipse.IsValid)
                    P3AddClosedCurve(ellipse.ToNurbsCurve(), curves, tol);

                return;
            }

            Brep b = u as Brep;

            if (b != null)
            {
                P3CollectBrepBoundaries(b, curves, tol);
                return;
            }

            BrepFace face = u as BrepFace;

            if (face != null)
            {
                Brep fb = face.DuplicateFace(false);

                if (fb != null)
                    P3CollectBrepBoundaries(fb, curves, tol);

                return;
            }

            Surface srf = u as Surface;

            if (srf != null)
            {
                Brep sb = srf.ToBrep();

                if (sb != null)
                    P3CollectBrepBoundaries(sb, curves, tol);

                return;
            }

            Extrusion extrusion = u as Extrusion;

            if (extrusion != null)
            {
                Brep eb = extrusion.ToBrep();

                if (eb != null)
                    P3CollectBrepBoundaries(eb, curves, tol);

                return;
            }

            Mesh mesh = u as Mesh;

            if (mesh != null)
            {
                P3CollectMeshBoundaries(mesh, curves, tol);
                return;
            }

            GH_Circle ghCircle = u as GH_Circle;

            if (ghCircle != null)
            {
                Circle circle = ghCircle.Value;

                if (circle.IsValid)
                    P3AddClosedCurve(circle.ToNurbsCurve(), curves, tol);

                return;
            }

            GH_Rectangle ghRectangle = u as GH_Rectangle;

            if (ghRectangle != null)
            {
                Rectangle3d rectangle = ghRectangle.Value;

                if (rectangle.IsValid)
                    P3AddClosedCurve(rectangle.ToNurbsCurve(), curves, tol);

                return;
            }

            GH_Box ghBox = u as GH_Box;

            if (ghBox != null)
            {
                Box box = ghBox.Value;

                if (box.IsValid)
                {
                    Brep brep = box.ToBrep();

                    if (brep != null)
                        P3CollectBrepBoundaries(brep, curves, tol);
                }

                return;
            }

            // Reached only when unwrapping left a goo value. Curve, Circle, Rectangle3d and Box
            // casts are tried in that order.
            IGH_Goo goo = u as IGH_Goo;

            if (goo != null)
            {
                Curve cast = null;

                if (goo.CastTo(out cast) && cast != null && cast.IsValid)
                {
                    P3AddClosedCurve(cast, curves, tol);
                    return;
                }

                Circle castCircle;

                if (goo.CastTo(out castCircle) && castCircle.IsValid)
                {
                    P3AddClosedCurve(castCircle.ToNurbsCurve(), curves, tol);
                    return;
                }

                Rectangle3d castRectangle;

                if (goo.CastTo(out castRectangle) && castRectangle.IsValid)
                {
                    P3AddClosedCurve(castRectangle.ToNurbsCurve(), curves, tol);
                    return;
                }

                Box castBox;

                if (goo.CastTo(out castBox) && castBox.IsValid)
                {
                    Brep brep = castBox.ToBrep();

                    if (brep != null)
                        P3CollectBrepBoundaries(brep, curves, tol);

                    return;
                }
            }

            IEnumerable en = u as IEnumerable;

            // Strings are excluded because they enumerate as characters. Nested lists recurse
            // through this same method.
            if (en != null && !(u is string))
            {
                foreach (var item in en)
                    P3CollectCurves(item, curves);
            }
        }


        /// <summary>
        /// The common entry point of the collectors. It copies the input, tries to close it, and
        /// appends it only when it ends up closed and longer than four tolerances.
        /// </summary>
        private static void P3AddClosedCurve(Curve input, List<Curve> curves, double tol)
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
        /// Gets outline curves from a Brep with three fallbacks in order. First, its naked edges
        /// are joined. A closed Brep such as a box has none, so the outer loop of its largest face
        /// is used next, and on an area tie the first face wins. Only if no face area can be
        /// computed are all edges joined.
        /// </summary>
        private static void P3CollectBrepBoundaries(Brep brep, List<Curve> curves, double tol)
        {
            if (brep == null || !brep.IsValid || curves == null)
                return;

            Curve[] edges = null;

            try
            {
                edges = brep.DuplicateNakedEdgeCurves(true, true);
            }
            catch
            {
                edges = null;
            }

            if (edges != null && edges.Length > 0)
            {
                P3AddJoinedCurves(edges, curves, tol);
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

            if (bestFace >= 0)
            {
                BrepFace face = brep.Faces[bestFace];

                for (int i = 0; i < face.Loops.Count; i++)
                {
                    BrepLoop loop = face.Loops[i];

                    if (loop == null || loop.LoopType != BrepLoopType.Outer)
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
                        P3AddClosedCurve(lc, curves, tol);
                }

                return;
            }

            Curve[] dup = null;

            try
            {
                dup = brep.DuplicateEdgeCurves(true);
            }
            catch
            {
                dup = null;
            }

            if (dup != null && dup.Length > 0)
                P3AddJoinedCurves(dup, curves, tol);
        }


        /// <summary>
        /// Joins with a looser gap of four tolerances so edges that nearly meet still form loops.
        /// If the join fails or yields nothing, each input curve is tried on its own.
        /// </summary>
        private static void P3AddJoinedCurves(Curve[] input, List<Curve> curves, double tol)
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
                    P3AddClosedCurve(joined[i], curves, tol);

                return;
            }

            for (int i = 0; i < input.Length; i++)
                P3AddClosedCurve(input[i], curves, tol);
        }


        /// <summary>
        /// Each naked-edge polyline of the mesh becomes a candidate boundary, so a mesh with holes
        /// gives one curve per open loop.
        /// </summary>
        private static void P3CollectMeshBoundaries(Mesh mesh, List<Curve> curves, double tol)
        {
            if (mesh == null || !mesh.IsValid || curves == null)
                return;

            Polyline[] poly = null;

            try
            {
                poly = mesh.GetNakedEdges();
            }
            catch
            {
                poly = null;
            }

            if (poly == null || poly.Length == 0)
                return;

            for (int i = 0; i < poly.Length; i++)
            {
                Polyline pl = poly[i];

                if (!pl.IsValid)
                    continue;

                P3AddClosedCurve(new PolylineCurve(pl), curves, tol);
            }
        }


        /// <summary>
        /// Strips GH_ObjectWrapper layers and goo wrappers recursively until a plain value remains.
        /// The reference check stops the recursion when ScriptVariable returns the goo itself.
        /// </summary>
        private static object P3Unwrap(object x)
        {
            if (x == null) return null;

            GH_ObjectWrapper wrapper = x as GH_ObjectWrapper;

            if (wrapper != null)
                return P3Unwrap(wrapper.Value);

            IGH_Goo goo = x as IGH_Goo;

            if (goo != null)
            {
                try
                {
                    object val = goo.ScriptVariable();

                    if (val != null && !object.ReferenceEquals(val, x))
                        return P3Unwrap(val);
                }
                catch { }
            }

            return x;
        }


        /// <summary>
        /// Clamps a parameter strictly inside the domain by eps, the larger of 1% of tolerance and
        /// 1e-7 of the domain length. For domain [0, 10] with tol 0.001, eps = 1e-5, so t = 0
        /// becomes 1e-5 and t = 10.2 becomes 9.99999.
        /// </summary>
        private static double P3NormalizeParameterInsideDomain(Curve c, double t, double tol)
        {
            if (c == null) return t;

            double a = c.Domain.T0;
            double b = c.Domain.T1;
            double len = b - a;

            // Degenerate domains return t unchanged to avoid producing parameters outside a
            // near-zero interval.
            if (len <= RhinoMath.ZeroTolerance) return t;

            double eps = Math.Max(tol * 0.01, len * 1e-7);

            if (t <= a) return a + eps;
            if (t >= b) return b - eps;

            return t;
        }


        /// <summary>
        /// Moves the start point of a closed curve to 13.7% along its domain. In
        /// P3TrimCurveToBoundary the seam is always a split point, so this decides where a closed
        /// curve is cut.
        /// </summary>
        private static void P3MoveClosedCurveSeam(Curve c)
        {
            if (c == null || !c.IsValid || !c.IsClosed)
                return;

            try
            {
                double seam = c.Domain.ParameterAt(0.137);
                c.ChangeClosedCurveSeam(seam);
            }
            catch { }
        }


        /// <summary>
        /// Linear scan; a value within tolerance of any existing entry is ignored, so the first one
        /// kept wins.
        /// </summary>
        private static void P3AddUnique(List<double> values, double value, double tolerance)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (Math.Abs(values[i] - value) <= tolerance)
                    return;
            }

            values.Add(value);
        }


        /// <summary>
        /// Compares only X and Y, since all work here is in the local XY frame; Z extents are
        /// ignored.
        /// </summary>
        private static bool P3BoxesOverlap(BoundingBox a, BoundingBox b, double tol)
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
        /// Uses the active document's absolute tolerance when one exists and is positive.
        /// Otherwise, including when no document is open, it returns 0.001.
        /// </summary>
        private static double P3DocTol()
        {
            try
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;

                if (doc != null && doc.ModelAbsoluteTolerance > RhinoMath.ZeroTolerance)
                    return doc.ModelAbsoluteTolerance;
            }
            catch { }

            return 0.001;
        }


        private static double P3Clamp01(double x)
        {
            if (x < 0.0) return 0.0;
            if (x > 1.0) return 1.0;
            return x;
        }


        private static double P3Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }


        /// <summary>
        /// Cubic smoothstep 3t² − 2t³ on the clamped input. The ends and 0.5 stay fixed, while 0.25
        /// maps to 0.15625 and 0.75 to 0.84375.
        /// </summary>
        private static double P3SmoothStep01(double t)
        {
            t = P3Clamp01(t);
            return t * t * (3.0 - 2.0 * t);
        }
    }
}

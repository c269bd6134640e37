/*
 * Fills closed planar boundary regions with a square grid of bulging arcs and returns only the arc
 * pieces that lie inside the region. SolveInstance passes the inputs to Execute. Execute cleans
 * the boundaries, moves them from the first boundary's plane into world XY, and builds arcs along
 * every cell edge. It trims each arc against all boundaries, using even-odd containment so inner
 * contours act as holes, then joins the pieces, trims them again, filters them by sampling and
 * moves the survivors back to the original plane. The P9Collect helpers turn many Rhino and
 * Grasshopper geometry types into closed curves, using the active document tolerance shared by all
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace CncPath
{
    /// <summary>
    /// Grasshopper component whose inputs are a boundary list plus density and mode numbers, and
    /// whose output is a list of clipped curves.
    /// </summary>
    public class Pattern9 : GH_Component
    {
        /// <summary>
        /// Registers the component under category CNC.Path and subcategory Pattern, with the
        /// nickname P9.
        /// </summary>
        public Pattern9()
            : base("Pattern9", "P9", "Generates pattern 9 inside closed planar boundaries.", "CNC.Path", "Pattern") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // A generic list parameter lets any object type through, so conversion to curves
            // happens in code rather than in Grasshopper's own casting.
            p.AddGenericParameter("Boundary", "B", "Closed planar boundary curves that limit the generated pattern.", GH_ParamAccess.list);
            // The default density of 0.30 gives round(4 + 56 × 0.3) = 21 cells across the shorter
            // side of the boundary box.
            p.AddNumberParameter("Density", "D", "Pattern density from 0 to 1.", GH_ParamAccess.item, 0.30);
            p.AddNumberParameter("Mode", "M", "Pattern variation from 0 to 1.", GH_ParamAccess.item, 0.5);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Generated pattern curves clipped inside the boundaries.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Reads the inputs, runs Execute and writes the resulting curves to the single output.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var Boundary = new List<object>();
            double Density = 0.30;
            double Mode = 0.5;

            // Without boundary data the component stops and sets no output; a missing density or
            // mode leaves the defaults declared above.
            if (!DA.GetDataList(0, Boundary)) return;
            DA.GetData(1, ref Density);
            DA.GetData(2, ref Mode);

            var result = Execute(Boundary, Density, Mode);
            DA.SetDataList(0, result);
        }

        // ------------------------------------------------------------
        // Основная функция
        // Output: List<Curve>
        // ------------------------------------------------------------
        static List<Curve> Execute(List<object> Boundary, double Density, double Mode)
        {
            // Every early return below hands back this empty list, so degenerate input gives an
            // empty output rather than an error.
            var result = new List<Curve>();

            // Собираем и чистим границы
            var boundaries = new List<Curve>();
            // The collected boundaries are filtered again below, because this step's output is not
            // relied on to be closed or valid.
            PatternInput.CollectPlanarBoundaries(Boundary, boundaries, P9DocTol());
            if (boundaries.Count == 0) return result;

            // A document tolerance at or below zero tolerance falls back to 0.001, so the length
            // and distance checks below never work with a zero gap.
            double tol = P9DocTol();
            if (tol <= RhinoMath.ZeroTolerance)
                tol = 1e-3;

            var cleaned = new List<Curve>();
            foreach (var raw in boundaries)
            {
                if (raw == null || !raw.IsValid) continue;

                // Works on a duplicate so closing the curve never changes the caller's geometry.
                var c = raw.DuplicateCurve();
                if (c == null || !c.IsValid) continue;

                if (!c.IsClosed)
                {
                    // Attempts to close an open curve; a curve that is still open afterwards is
                    // dropped on the next check.
                    try { c.MakeClosed(tol); }
                    catch { }
                }

                if (!c.IsClosed) continue;
                // Discards curves no longer than four tolerances, for example 0.004 with the
                // default 0.001, since they cannot enclose a usable region.
                if (c.GetLength() <= tol * 4.0) continue;

                cleaned.Add(c);
            }

            if (cleaned.Count == 0) return result;

            // D = Density, M = Mode
            Curve B0 = cleaned[0];
            // Density is clamped to 0..1, which limits the cell count to between 4 and 60.
            double D = P9Clamp01(Density);
            // Mode is clamped and then eased by smoothstep, so 0.25 becomes 0.15625 and 0.5 stays
            // 0.5, which softens changes near both ends.
            double M = P9SmoothStep01(P9Clamp01(Mode));

            // Локальная плоскость контура
            Plane localPlane;
            // Only the first cleaned boundary defines the working plane; the others are mapped
            // with the same transform, so they are treated as lying in that plane.
            if (!P9TryCurvePlane(B0, tol, out localPlane))
                return result;

            // Переносим всё из плоскости контура в world XY
            var toXY = Transform.PlaneToPlane(localPlane, Plane.WorldXY);
            // fromXY is the inverse mapping and is applied to each output curve at the end.
            var fromXY = Transform.PlaneToPlane(Plane.WorldXY, localPlane);

            // b holds the boundaries in world XY; every later test uses X and Y only.
            var b = new List<Curve>();
            foreach (var c in cleaned)
            {
                var dup = c.DuplicateCurve();
                if (dup == null || !dup.IsValid) continue;

                dup.Transform(toXY);
                if (dup == null || !dup.IsValid) continue;

                if (!dup.IsClosed)
                {
                    // Closing is tried again after the transform; only closed curves reach the
                    // region tests.
                    try { dup.MakeClosed(tol); }
                    catch { }
                }

                if (dup.IsClosed)
                    b.Add(dup);
            }

            if (b.Count == 0) return result;

            // Плоские bbox всех границ (X-Y)
            // Это быстрый curve-bbox фильтр, но сами границы всё ещё используются для точного trim.
            List<BoundaryItem> bItems = new List<BoundaryItem>();
            // Each BoundaryItem stores a curve with a box inflated by two tolerances, which lets
            // the quick box rejections below skip the exact intersection and containment calls.
            for (int i = 0; i < b.Count; i++)
            {
                var item = new BoundaryItem(b[i], tol);
                if (item.Box.IsValid)
                    bItems.Add(item);
            }

            if (bItems.Count == 0) return result;

            // The union of all boundary boxes gives the grid origin and extent, and serves as the
            // coarse filter for cells.
            var bbox = BoundingBox.Empty;
            for (int i = 0; i < b.Count; i++)
            {
                var bb = b[i].GetBoundingBox(true);
                if (!bb.IsValid) continue;

                if (!bbox.IsValid)
                    bbox = bb;
                else
                    bbox.Union(bb);
            }

            if (!bbox.IsValid) return result;

            double lx = bbox.Max.X - bbox.Min.X;
            double ly = bbox.Max.Y - bbox.Min.Y;
            // A region thinner than the tolerance in either direction cannot hold a cell, so
            // nothing is produced.
            if (lx <= tol || ly <= tol) return result;

            // Параметры шаблона
            int n = (int)Math.Round(P9Lerp(4.0, 60.0, D));
            if (n < 2) n = 2;

            // The cell side d is the shorter box side divided by n, so cells stay square; with lx
            // = 100, ly = 40 and n = 4, d = 10.
            double d = Math.Min(lx, ly) / n;
            if (d <= tol) return result;

            // The arc bulge ranges from 0.08·d to 0.62·d; with eased mode 0.5 it is 0.35·d. Above
            // 0.5·d the sagitta exceeds half the chord, so the arc becomes longer than a
            // semicircle.
            double crown = d * P9Lerp(0.08, 0.62, M);
            Point3d origin = bbox.Min;

            var dirX = Vector3d.XAxis;
            var dirY = Vector3d.YAxis;

            // Two extra cells pad the grid past the far edges; with lx = 100, ly = 40 and d = 10
            // this gives nx = 12 and ny = 6.
            int nx = Math.Max(1, (int)Math.Ceiling(lx / d) + 2);
            int ny = Math.Max(1, (int)Math.Ceiling(ly / d) + 2);

            // The capacity is only a starting size; trimming can add several pieces per arc.
            var g = new List<Curve>(nx * ny * 2);

            // v: горизонтальные дуги по стороне ячейки (d)
            for (int iy = 0; iy <= ny; iy++)
            {
                // Horizontal edges use rows 0..ny inclusive and columns 0..nx-1, giving (ny + 1) ×
                // nx edges; with nx = 12 and ny = 6 that is 84.
                for (int ix = 0; ix < nx; ix++)
                {
                    Point3d p0 = origin + dirX * (ix * d) + dirY * (iy * d);
                    Point3d p1 = origin + dirX * ((ix + 1) * d) + dirY * (iy * d);

                    // The cell box is padded by the bulge plus a tenth of a cell so that an arc
                    // bowing out past its edge is not rejected early.
                    var cellBoxH = new BoundingBox(
                        new Point3d(Math.Min(p0.X, p1.X) - Math.Abs(crown) - d * 0.1, Math.Min(p0.Y, p1.Y) - Math.Abs(crown) - d * 0.1, -tol),
                        new Point3d(Math.Max(p0.X, p1.X) + Math.Abs(crown) + d * 0.1, Math.Max(p0.Y, p1.Y) + Math.Abs(crown) + d * 0.1, tol)
                    );
                    // Edges whose padded box misses the overall boundary box are skipped without
                    // building or trimming an arc.
                    if (!P9BoxesOverlap(cellBoxH, bbox, tol)) continue;

                    // The bulge sign alternates like a checkerboard, so neighbouring horizontal
                    // arcs bow in opposite Y directions.
                    int dir = ((ix + iy) % 2 == 0) ? 1 : -1;
                    // The bulge is applied along Y, perpendicular to this horizontal edge.
                    Curve v = P9BulgeArc(p0, p1, dirY, dir * crown);
                    if (v == null || !v.IsValid) continue;

                    // Each arc is cut into its inside pieces straight away, so only clipped
                    // geometry collects in g.
                    var trimmed = P9TrimCurveToBoundary(v, bItems, tol);
                    if (trimmed != null && trimmed.Count > 0)
                        g.AddRange(trimmed);
                }
            }

            // u: вертикальные дуги по стороне ячейки (d)
            for (int iy = 0; iy < ny; iy++)
            {
                // Vertical edges use rows 0..ny-1 and columns 0..nx inclusive, giving ny × (nx +
                // 1) edges.
                for (int ix = 0; ix <= nx; ix++)
                {
                    Point3d p0 = origin + dirX * (ix * d) + dirY * (iy * d);
                    Point3d p1 = origin + dirX * (ix * d) + dirY * ((iy + 1) * d);

                    var cellBoxV = new BoundingBox(
                        new Point3d(Math.Min(p0.X, p1.X) - Math.Abs(crown) - d * 0.1, Math.Min(p0.Y, p1.Y) - Math.Abs(crown) - d * 0.1, -tol),
                        new Point3d(Math.Max(p0.X, p1.X) + Math.Abs(crown) + d * 0.1, Math.Max(p0.Y, p1.Y) + Math.Abs(crown) + d * 0.1, tol)
                    );
                    if (!P9BoxesOverlap(cellBoxV, bbox, tol)) continue;

                    // The parity is reversed from the horizontal pass, so at a given index pair
                    // the vertical arc bows the opposite way.
                    int dir = ((ix + iy) % 2 == 0) ? -1 : 1;
                    // The bulge is applied along X, perpendicular to this vertical edge.
                    Curve u = P9BulgeArc(p0, p1, dirX, dir * crown);
                    if (u == null || !u.IsValid) continue;

                    var trimmed = P9TrimCurveToBoundary(u, bItems, tol);
                    if (trimmed != null && trimmed.Count > 0)
                        g.AddRange(trimmed);
                }
            }

            // Доп. clip + merge ломаных в длинные отрезки
            var clipped = new List<Curve>();
            for (int i = 0; i < g.Count; i++)
            {
                var c = g[i];
                if (c == null || !c.IsValid) continue;

                // The already trimmed pieces are trimmed a second time; any piece that fails to
                // stay inside is dropped here.
                var parts = P9TrimCurveToBoundary(c, bItems, tol);
                if (parts != null && parts.Count > 0)
                    clipped.AddRange(parts);
            }

            Curve[] joined = null;
            try
            {
                // Joins touching pieces into longer curves, keeping each piece's direction. An
                // exception leaves joined null, which leads to the fallback branch below.
                joined = Curve.JoinCurves(clipped, tol, true);
            }
            catch
            {
                joined = null;
            }

            var finalCurves = new List<Curve>();
            if (joined != null && joined.Length > 0)
            {
                for (int i = 0; i < joined.Length; i++)
                {
                    var c = joined[i];
                    if (c == null || !c.IsValid) continue;

                    // Joined curves are trimmed again against the boundaries, so any join that
                    // crossed outside is cut back into inside pieces.
                    var parts = P9TrimCurveToBoundary(c, bItems, tol);
                    if (parts != null && parts.Count > 0)
                        finalCurves.AddRange(parts);
                }
            }
            else
            {
                // When joining gives nothing, the clipped pieces are passed on unjoined.
                finalCurves.AddRange(clipped);
            }

            // Финальный фильтр и обратный перенос в исходную плоскость
            for (int i = 0; i < finalCurves.Count; i++)
            {
                var c = finalCurves[i];
                if (c == null || !c.IsValid) continue;
                // Pieces no longer than four tolerances are dropped before the 17-point sample
                // test, which runs only on the longer ones.
                if (c.GetLength() <= tol * 4.0) continue;

                // точная проверка по сэмплам
                if (!P9CurveSamplesInside(c, bItems, tol, 17))
                    continue;

                try
                {
                    // Maps the curve back into the plane of the first boundary; a curve whose
                    // transform throws is left out of the output.
                    c.Transform(fromXY);
                }
                catch
                {
                    continue;
                }

                result.Add(c);
            }

            return result;
        }


        // ------------------------------------------------------------
        // Выпуклая дуга bulge:
        // центр смещения стягивает дугу к центру ячейки
        // ------------------------------------------------------------
        static Curve P9BulgeArc(
            Point3d a,
            Point3d b,
            Vector3d perp,
            double bulge
        )
        {
            // Builds a three-point arc through a, b and the chord midpoint shifted by bulge along
            // perp; any exception or invalid arc returns null, which the callers skip.
            try
            {
                Vector3d n = perp;
                // A zero-length perp cannot be unitized, so no arc is built.
                if (!n.Unitize()) return null;

                Point3d mid = new Point3d(
                    0.5 * (a.X + b.X),
                    0.5 * (a.Y + b.Y),
                    0.5 * (a.Z + b.Z)
                );
                // With a unit perp, the bulge value equals the arc's sagitta, and its sign picks
                // the side.
                mid = mid + n * bulge;

                // Collinear points, such as a zero bulge, give an invalid arc and therefore null.
                Arc arc = new Arc(a, mid, b);
                if (!arc.IsValid) return null;

                return new ArcCurve(arc);
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------------------------------------
        // Trim the curve by all boundaries
        // and returns all inside fragments
        // ------------------------------------------------------------
        static List<Curve> P9TrimCurveToBoundary(Curve c, List<BoundaryItem> boundariesXY, double tol)
        {
            // Splits c at every parameter where it meets a boundary and keeps the spans whose
            // midpoint lies inside the even-odd region. Empty or invalid input gives an empty
            // list.
            var outList = new List<Curve>();
            if (c == null || !c.IsValid) return outList;
            if (boundariesXY == null || boundariesXY.Count == 0) return outList;

            var ci = c.DuplicateCurve();
            if (ci == null || !ci.IsValid) return outList;

            var ciBox = ci.GetBoundingBox(true);
            if (!ciBox.IsValid) return outList;
            // The curve box is inflated so boundaries that only touch the curve still reach the
            // exact intersection test.
            ciBox.Inflate(tol * 2.0);

            var ts = new List<double>();
            // The domain ends are always split points, so a curve that crosses no boundary is
            // tested as a single span.
            P9AddUnique(ts, ci.Domain.T0, tol * 1e-3);
            P9AddUnique(ts, ci.Domain.T1, tol * 1e-3);

            // Только границы, чей bbox фильтр прошёл, участвуют в точном пересечении
            for (int i = 0; i < boundariesXY.Count; i++)
            {
                var bsItem = boundariesXY[i];
                if (bsItem == null || bsItem.Curve == null || !bsItem.Curve.IsValid) continue;
                // Boundaries whose box misses the curve box are skipped before the costlier curve
                // intersection.
                if (!P9BoxesOverlap(ciBox, bsItem.Box, tol)) continue;

                // The same tolerance is used for intersection and overlap detection.
                var isec = Rhino.Geometry.Intersect.Intersection.CurveCurve(ci, bsItem.Curve, tol, tol);
                if (isec == null || isec.Count == 0) continue;

                for (int j = 0; j < isec.Count; j++)
                {
                    var ev = isec[j];
                    if (ev == null) continue;

                    if (ev.IsPoint)
                    {
                        // Intersection parameters are clamped into the domain before use, so every
                        // split point lies within the curve.
                        double t = P9ClampParameter(ci, ev.ParameterA);
                        P9AddUnique(ts, t, tol * 1e-3);
                        continue;
                    }

                    // For an overlap both ends of the shared range become split points, so the
                    // overlapping stretch is tested as its own span.
                    if (ev.IsOverlap)
                    {
                        double ta = P9ClampParameter(ci, ev.OverlapA.T0);
                        double tb = P9ClampParameter(ci, ev.OverlapA.T1);
                        P9AddUnique(ts, ta, tol * 1e-3);
                        P9AddUnique(ts, tb, tol * 1e-3);
                    }
                }
            }

            // Sorting after collecting lets consecutive values bound the spans.
            ts.Sort();

            // A second dedup pass over the sorted values removes near-equal neighbours that were
            // not caught while collecting.
            var uniq = new List<double>();
            for (int i = 0; i < ts.Count; i++)
                P9AddUnique(uniq, ts[i], tol * 1e-3);

            for (int i = 0; i < uniq.Count - 1; i++)
            {
                double t0 = uniq[i];
                double t1 = uniq[i + 1];
                // Spans shorter than the dedup gap are too small to trim and are skipped.
                if (Math.Abs(t1 - t0) <= tol * 1e-3) continue;

                // One point per span decides inside or outside, since the span's ends are its only
                // crossings with the boundaries.
                double tm = (t0 + t1) * 0.5;
                Point3d mid = ci.PointAt(tm);
                if (!P9InsideRegion(mid, boundariesXY, tol)) continue;

                Curve part = null;
                // A span that cannot be trimmed is skipped instead of stopping the whole curve.
                try { part = ci.Trim(t0, t1); }
                catch { part = null; }

                if (part == null || !part.IsValid) continue;
                if (part.GetLength() <= tol * 4.0) continue;

                // The 17-sample test rejects pieces whose midpoint is inside but which leave the
                // region elsewhere.
                if (!P9CurveSamplesInside(part, boundariesXY, tol, 17)) continue;

                outList.Add(part);
            }

            return outList;
        }

        // Проверка, находится ли вся кривая внутри фигуры.
        static bool P9CurveSamplesInside(Curve c, List<BoundaryItem> boundariesXY, double tol, int samples)
        {
            // Returns true only if every sampled point passes the region test; an invalid curve
            // counts as outside.
            if (c == null || !c.IsValid) return false;
            // Raising samples to at least 3 means both ends and at least one interior point are
            // checked.
            if (samples < 3) samples = 3;

            double t0 = c.Domain.T0;
            double t1 = c.Domain.T1;

            for (int si = 0; si < samples; si++)
            {
                // Samples are evenly spaced in parameter space, not by length; with 17 samples f
                // runs over 0, 1/16, and so on up to 1.
                double f = (samples == 1) ? 0.5 : ((double)si / (samples - 1));
                double t = t0 + (t1 - t0) * f;
                Point3d p = c.PointAt(t);
                if (!P9InsideRegion(p, boundariesXY, tol)) return false;
            }
            return true;
        }

        // Чётно-нечётная проверка для region:
        // внешний контур + внутренние контуры
        static bool P9InsideRegion(Point3d p, List<BoundaryItem> boundariesXY, double tol)
        {
            // Counts the boundaries that contain the point. An odd count means inside, so a point
            // inside an outer contour and one hole gives 2 and counts as outside.
            int insideCount = 0;

            for (int i = 0; i < boundariesXY.Count; i++)
            {
                var item = boundariesXY[i];
                if (item == null || item.Curve == null || !item.Curve.IsValid) continue;

                // A point outside a boundary's inflated box cannot be inside that boundary, so the
                // exact containment call is skipped.
                if (item.Box.IsValid)
                {
                    if (p.X < item.Box.Min.X - tol) continue;
                    if (p.X > item.Box.Max.X + tol) continue;
                    if (p.Y < item.Box.Min.Y - tol) continue;
                    if (p.Y > item.Box.Max.Y + tol) continue;
                }

                // Containment is evaluated in world XY, which matches the transformed boundaries.
                var pc = item.Curve.Contains(p, Plane.WorldXY, tol);
                // A point on any boundary counts as inside at once, so pieces lying along a
                // boundary are kept.
                if (pc == PointContainment.Coincident)
                    return true;

                if (pc == PointContainment.Inside)
                    insideCount++;
            }

            return (insideCount & 1) == 1;
        }

        // ------------------------------------------------------------
        // Базовые helpers
        // ------------------------------------------------------------

        static bool P9TryCurvePlane(Curve c, double tol, out Plane pl)
        {
            // pl starts as Unset, so every false return hands back an unset plane.
            pl = Plane.Unset;
            if (c == null || !c.IsValid) return false;

            // штатный путь через TryGetPlane
            try
            {
                // The curve's own plane is tried first; an exception falls through to the
                // point-fit path below.
                if (c.TryGetPlane(out pl, tol))
                {
                    if (pl.IsValid) return true;
                }
            }
            catch { }

            // fallback: обычный FitPlaneToPoints
            var pts = new List<Point3d>();
            // The fallback samples 64 evenly spaced parameters, including both ends, and fits a
            // plane through them.
            int n = 64;
            double t0 = c.Domain.T0;
            double t1 = c.Domain.T1;

            for (int i = 0; i < n; i++)
            {
                double t = t0 + (t1 - t0) * (i / (double)(n - 1));
                pts.Add(c.PointAt(t));
            }

            Plane fit;
            double dev;
            if (Plane.FitPlaneToPoints(pts, out fit, out dev) != PlaneFitResult.Success)
                return false;

            // The fit is accepted only if its deviation is at most ten tolerances, for example
            // 0.01 with a tolerance of 0.001; otherwise the curve counts as non-planar.
            if (dev > tol * 10.0) return false;

            pl = fit;
            return pl.IsValid;
        }

        /// <summary>
        /// Converts one input object into closed curves appended to curves, dispatching on its type
        /// after unwrapping; unknown types add nothing.
        /// </summary>
        static void P9CollectCurves(object x, List<Curve> curves)
        {

            if (x == null || curves == null) return;
            double tol = P9DocTol();

            // Unwrapping first means Grasshopper wrappers and goo reach the type checks below as
            // plain Rhino geometry where possible.
            object raw = P9Unwrap(x);
            if (raw == null) return;

            // The curve test comes first, so any Curve subclass is handled directly and never
            // reaches the goo or enumerable branches.
            if (raw is Curve c)
            {
                P9AddClosedCurve(c, curves, tol);
                return;
            }

            if (raw is Circle circle)
            {
                if (circle.IsValid)
                    P9AddClosedCurve(circle.ToNurbsCurve(), curves, tol);
                return;
            }

            if (raw is Rectangle3d rect)
            {
                if (rect.IsValid)
                    P9AddClosedCurve(rect.ToNurbsCurve(), curves, tol);
                return;
            }

            // A box becomes a closed brep without naked edges, so its boundary comes from the
            // outer loop of its largest face.
            if (raw is Box box)
            {
                if (box.IsValid)
                {
                    Brep brep = box.ToBrep();
                    if (brep != null)
                        P9CollectBrepBoundaries(brep, curves, tol);
                }
                return;
            }

            if (raw is Polyline poly)
            {
                if (poly != null && poly.IsValid)
                    P9AddClosedCurve(new PolylineCurve(poly), curves, tol);
                return;
            }

            // A line or arc is kept only if it ends up closed, which the closing check in
            // P9AddClosedCurve decides.
            if (raw is Line line)
            {
                if (line.IsValid)
                    P9AddClosedCurve(new LineCurve(line), curves, tol);
                return;
            }

            if (raw is Arc arc)
            {
                if (arc.IsValid)
                    P9AddClosedCurve(new ArcCurve(arc), curves, tol);
                return;
            }

            if (raw is Ellipse ellipse)
            {
                if (ellipse.IsValid)
                    P9AddClosedCurve(ellipse.ToNurbsCurve(), curves, tol);
                return;
            }

            if (raw is Brep brepInput)
            {
                P9CollectBrepBoundaries(brepInput, curves, tol);
                return;
            }

            if (raw is BrepFace face)
            {
                Brep brep = face.DuplicateFace(false);
                if (brep != null)
                    P9CollectBrepBoundaries(brep, curves, tol);
                return;
            }

            if (raw is Surface surface)
            {
                Brep brep = surface.ToBrep();
                if (brep != null)
                    P9CollectBrepBoundaries(brep, curves, tol);
                return;
            }

            if (raw is Extrusion extrusion)
            {
                Brep brep = extrusion.ToBrep();
                if (brep != null)
                    P9CollectBrepBoundaries(brep, curves, tol);
                return;
            }

            if (raw is Mesh mesh)
            {
                P9CollectMeshBoundaries(mesh, curves, tol);
                return;
            }

            if (raw is GH_Circle ghCircle)
            {
                Circle cc = ghCircle.Value;
                if (cc.IsValid)
                    P9AddClosedCurve(cc.ToNurbsCurve(), curves, tol);
                return;
            }

            if (raw is GH_Rectangle ghRect)
            {
                Rectangle3d rr = ghRect.Value;
                if (rr.IsValid)
                    P9AddClosedCurve(rr.ToNurbsCurve(), curves, tol);
                return;
            }

            if (raw is GH_Box ghBox)
            {
                Box bb = ghBox.Value;
                if (bb.IsValid)
                {
                    Brep brep = bb.ToBrep();
                    if (brep != null)
                        P9CollectBrepBoundaries(brep, curves, tol);
                }
                return;
            }

            // Goo reaches this point only if unwrapping did not give plain geometry. Casts are
            // tried in order (curve, circle, rectangle, box) and the first success ends the
            // search.
            if (raw is IGH_Goo goo)
            {
                Curve cc;
                if (goo.CastTo(out cc) && cc != null && cc.IsValid)
                {
                    P9AddClosedCurve(cc, curves, tol);
                    return;
                }

                Circle shape;
                if (goo.CastTo(out shape) && shape.IsValid)
                {
                    P9AddClosedCurve(shape.ToNurbsCurve(), curves, tol);
                    return;
                }

                Rectangle3d rectShape;
                if (goo.CastTo(out rectShape) && rectShape.IsValid)
                {
                    P9AddClosedCurve(rectShape.ToNurbsCurve(), curves, tol);
                    return;
                }

                Box boxShape;
                if (goo.CastTo(out boxShape) && boxShape.IsValid)
                {
                    Brep brep = boxShape.ToBrep();
                    if (brep != null)
                        P9CollectBrepBoundaries(brep, curves, tol);
                    return;
                }
            }

            // Strings are excluded because they enumerate as characters. Nested collections are
            // walked recursively, so lists of lists are flattened.
            if (raw is System.Collections.IEnumerable en && !(raw is string))
            {
                foreach (object item in en)
                    P9CollectCurves(item, curves);
            }
        }

        /// <summary>
        /// Adds a duplicate of input, closing it if it is open, and accepts it only if it is closed
        /// and longer than four tolerances.
        /// </summary>
        static void P9AddClosedCurve(Curve input, List<Curve> curves, double tol)
        {
            if (input == null || !input.IsValid || curves == null) return;

            var dup = input.DuplicateCurve();
            if (dup == null || !dup.IsValid) return;

            if (!dup.IsClosed)
            {
                try { dup.MakeClosed(tol); }
                catch { }
            }

            if (!dup.IsClosed) return;
            if (dup.GetLength() <= tol * 4.0) return;

            curves.Add(dup);
        }

        /// <summary>
        /// Boundaries come from naked edges if any exist. Otherwise the outer loop of the
        /// largest-area face is used, and the plain edges are the last resort.
        /// </summary>
        static void P9CollectBrepBoundaries(Brep brep, List<Curve> curves, double tol)
        {
            if (brep == null || !brep.IsValid || curves == null) return;

            Curve[] naked = null;
            try { naked = brep.DuplicateNakedEdgeCurves(true, true); }
            catch { naked = null; }
            if (naked != null && naked.Length > 0)
            {
                // Naked edges are joined into loops before the closed test, since single edges are
                // seldom closed.
                P9AddJoinedCurves(naked, curves, tol);
                return;
            }

            // A closed brep has no naked edges, so its largest face by area stands in for the
            // region.
            int bestFaceIndex = -1;
            double bestArea = -1.0;

            for (int i = 0; i < brep.Faces.Count; i++)
            {
                Brep singleFaceBrep = null;
                try { singleFaceBrep = brep.Faces[i].DuplicateFace(false); }
                catch { singleFaceBrep = null; }
                if (singleFaceBrep == null || !singleFaceBrep.IsValid) continue;

                AreaMassProperties amp = null;
                // Faces whose area cannot be computed are skipped; if none succeed, bestFaceIndex
                // stays -1 and the edge fallback runs.
                try { amp = AreaMassProperties.Compute(singleFaceBrep); }
                catch { amp = null; }
                if (amp == null) continue;

                if (amp.Area > bestArea)
                {
                    bestArea = amp.Area;
                    bestFaceIndex = i;
                }
            }

            if (bestFaceIndex >= 0)
            {
                BrepFace face = brep.Faces[bestFaceIndex];
                for (int li = 0; li < face.Loops.Count; li++)
                {
                    BrepLoop loop = face.Loops[li];
                    // Only outer loops are taken, so holes in the chosen face are not returned.
                    if (loop == null || loop.LoopType != BrepLoopType.Outer) continue;

                    Curve outerCurve = null;
                    try { outerCurve = loop.To3dCurve(); }
                    catch { outerCurve = null; }

                    if (outerCurve != null && outerCurve.IsValid)
                        P9AddClosedCurve(outerCurve, curves, tol);
                }
                return;
            }

            Curve[] edgesFallback = null;
            try { edgesFallback = brep.DuplicateEdgeCurves(true); }
            catch { edgesFallback = null; }

            if (edgesFallback != null && edgesFallback.Length > 0)
                P9AddJoinedCurves(edgesFallback, curves, tol);
        }

        static void P9AddJoinedCurves(Curve[] input, List<Curve> curves, double tol)
        {
            if (input == null || input.Length == 0 || curves == null) return;

            Curve[] joined = null;
            // Joining uses four times the tolerance to bridge small gaps between edges. If joining
            // fails or gives nothing, each input curve is tried on its own.
            try { joined = Curve.JoinCurves(input, tol * 4.0); }
            catch { joined = null; }

            if (joined != null && joined.Length > 0)
            {
                for (int i = 0; i < joined.Length; i++)
                    P9AddClosedCurve(joined[i], curves, tol);
            }
            else
            {
                for (int i = 0; i < input.Length; i++)
                    P9AddClosedCurve(input[i], curves, tol);
            }
        }

        /// <summary>
        /// Each naked-edge polyline of the mesh becomes a closed candidate; a mesh without naked
        /// edges adds nothing.
        /// </summary>
        static void P9CollectMeshBoundaries(Mesh mesh, List<Curve> curves, double tol)
        {
            if (mesh == null || !mesh.IsValid || curves == null) return;

            Polyline[] naked = null;
            try { naked = mesh.GetNakedEdges(); }
            catch { naked = null; }

            if (naked == null || naked.Length == 0) return;

            for (int i = 0; i < naked.Length; i++)
            {
                var pl = naked[i];
                if (!pl.IsValid) continue;
                P9AddClosedCurve(new PolylineCurve(pl), curves, tol);
            }
        }

        /// <summary>
        /// Strips wrappers recursively: object wrappers yield their value, and goo yields its
        /// script variable.
        /// </summary>
        static object P9Unwrap(object x)
        {
            if (x == null) return null;

            if (x is GH_ObjectWrapper wrapper)
                return P9Unwrap(wrapper.Value);

            if (x is IGH_Goo goo)
            {
                try
                {
                    object sv = goo.ScriptVariable();
                    // The reference check stops endless recursion when goo returns itself as its
                    // script variable.
                    if (sv != null && !ReferenceEquals(sv, x))
                        return P9Unwrap(sv);
                }
                catch { }
            }

            return x;
        }

        /// <summary>
        /// Clamps t into the curve domain; a null curve returns t unchanged.
        /// </summary>
        static double P9ClampParameter(Curve c, double t)
        {
            if (c == null) return t;
            if (t < c.Domain.T0) return c.Domain.T0;
            if (t > c.Domain.T1) return c.Domain.T1;
            return t;
        }

        /// <summary>
        /// Adds value only if no existing entry lies within tolerance; the scan is linear, and the
        /// first stored value wins.
        /// </summary>
        static void P9AddUnique(List<double> values, double value, double tolerance)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (Math.Abs(values[i] - value) <= tolerance)
                    return;
            }
            values.Add(value);
        }

        /// <summary>
        /// Compares X and Y only, ignoring Z; an invalid box never overlaps anything.
        /// </summary>
        static bool P9BoxesOverlap(BoundingBox a, BoundingBox b, double tol)
        {
            if (!a.IsValid || !b.IsValid) return false;

            if (a.Max.X < b.Min.X - tol) return false;
            if (a.Min.X > b.Max.X + tol) return false;
            if (a.Max.Y < b.Min.Y - tol) return false;
            if (a.Min.Y > b.Max.Y + tol) return false;

            return true;
        }

        /// <summary>
        /// Uses the active document's absolute tolerance when a document exists and its tolerance
        /// is positive; otherwise returns 0.001.
        /// </summary>
        static double P9DocTol()
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc != null && doc.ModelAbsoluteTolerance > RhinoMath.ZeroTolerance)
                    return doc.ModelAbsoluteTolerance;
            }
            catch { }

            return 1e-3;
        }

        static double P9Clamp01(double x)
        {
            if (x < 0.0) return 0.0;
            if (x > 1.0) return 1.0;
            return x;
        }

        static double P9SmoothStep01(double t)
        {
            t = P9Clamp01(t);
            // Cubic smoothstep 3t² − 2t³, which keeps 0, 0.5 and 1 fixed and flattens the slope at
            // both ends.
            return t * t * (3.0 - 2.0 * t);
        }

        static double P9Lerp(double a, double b, double t)
        {
            // Unclamped linear interpolation; t = 0 gives a and t = 1 gives b.
            return a + (b - a) * t;
        }

        protected override Bitmap Icon => IconLoader.Load(GetType());
        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it has to
        /// stay constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3D46AD32-34F5-4A40-9F85-EABCD8A23FA9");

        /// <summary>
        /// Pairs a boundary curve with its XY box, which is inflated by two tolerances so that
        /// points and curves near an edge are not rejected by the quick box tests.
        /// </summary>
        class BoundaryItem
        {
            public Rhino.Geometry.Curve Curve;
            public Rhino.Geometry.BoundingBox Box;

            public BoundaryItem(Rhino.Geometry.Curve curve, double tol)
            {
                Curve = curve;
                Box = curve.GetBoundingBox(true);
                // An invalid box is left as it is; Execute keeps only items whose box is valid.
                if (Box.IsValid)
                    Box.Inflate(tol * 2.0);
            }
        }
    }
}

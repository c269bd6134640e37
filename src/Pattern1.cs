/*
 * Fills one or more closed planar boundaries with a tiled pattern of curved arcs and returns the
 * arc pieces that lie inside them. SolveInstance reads the boundary list, density and mode, and
 * Run does all the work. Run gathers closed curves, flattens them into world XY using the plane of
 * the first region, and lays a square grid over their combined bounding box. It places two
 * quadratic arcs in each tile by a parity rule, trims every arc against the boundaries with an
 * even-odd inside test, and maps the surviving pieces back to the original plane. Other static
 * helpers turn many geometry types into closed curves; no helper keeps state between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace CncPath
{
    /// <summary>
    /// Grasshopper component with three inputs and one output. All geometry work is in static
    /// methods, so instances hold no pattern state of their own.
    /// </summary>
    public class Pattern1 : GH_Component
    {
        public Pattern1()
            : base(
                "Pattern1",
                "P1",
                "Generates pattern 1 inside a closed planar boundary.",
                "CNC.Path",
                "Pattern")
        {
        }

        /// <summary>
        /// The order of these calls fixes the indices 0, 1 and 2 that SolveInstance reads;
        /// reordering them changes which value each index returns.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // List access lets several boundaries arrive at once. A generic parameter is used
            // because items can be many geometry types, which are sorted into curves later.
            p.AddGenericParameter(
                "Boundary",
                "B",
                "Closed planar boundary. Supports Curve, Circle, Rectangle, Box, Brep, Surface, Mesh, Polyline, Line, Arc and Ellipse.",
                GH_ParamAccess.list);

            // Neither the default nor the 0..1 range is enforced here; Run clamps the value before
            // using it.
            p.AddNumberParameter(
                "Density",
                "D",
                "Pattern density from 0 to 1.",
                GH_ParamAccess.item,
                0.3);

            // Also clamped in Run, then eased through SmoothStep01 before it shapes the arcs.
            p.AddNumberParameter(
                "Mode",
                "M",
                "Pattern variation from 0 to 1.",
                GH_ParamAccess.item,
                0.5);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter(
                "Curves",
                "C",
                "Generated pattern curves.",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Ends without setting any output when no boundary list arrives. Density and Mode keep
        /// their local initial values if their reads fail.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<object> Boundary = new List<object>();
            double Density = 0.3;
            double Mode = 0.5;

            if (!DA.GetDataList(0, Boundary))
                return;

            DA.GetData(1, ref Density);
            DA.GetData(2, ref Mode);

            var Curves = Run(Boundary, Density, Mode);
            DA.SetDataList(0, Curves);
        }

        /// <summary>
        /// Builds the pattern in the boundaries' own plane. Any stage that leaves nothing usable
        /// (no regions, no plane, degenerate box or tile) returns an empty list rather than
        /// throwing.
        /// </summary>
        private static List<Curve> Run(
            List<object> Boundary,
            double Density,
            double Mode)
        {
            var Curves = new List<Curve>();
            var input = new List<Curve>();
            // PatternInput.CollectPlanarBoundaries fills input from the raw boundary objects; an
            // empty result ends the run with no curves.
            PatternInput.CollectPlanarBoundaries(Boundary, input, DocTol());

            if (input.Count == 0)
                return Curves;

            // Guards against a non-positive tolerance, which would break every length and
            // intersection test below.
            double tol = DocTol();
            if (tol <= RhinoMath.ZeroTolerance)
                tol = 0.001;

            // Считаем каждую кривую отдельным закрытым регионом.
            var regions = new List<Curve>();

            for (int i = 0; i < input.Count; i++)
            {
                var raw = input[i];
                if (raw == null || !raw.IsValid)
                    continue;

                // Works on a duplicate so MakeClosed and the later transforms never alter the
                // curves held in input.
                var c = raw.DuplicateCurve();
                if (c == null || !c.IsValid)
                    continue;

                if (!c.IsClosed)
                {
                    try
                    {
                        // MakeClosed may fail or throw; exceptions are ignored and the IsClosed
                        // test that follows decides whether the curve is kept.
                        c.MakeClosed(tol);
                    }
                    catch
                    {
                    }
                }

                if (!c.IsClosed)
                    continue;

                // Curves no longer than four tolerances count as degenerate. With tol 0.001 that
                // drops any curve of length 0.004 or less.
                if (c.GetLength() <= tol * 4.0)
                    continue;

                regions.Add(c);
            }

            if (regions.Count == 0)
                return Curves;

            // Период шахматного чередования — не меньше двух тайлов
            // и всегда чётный.
            int min2Tiles = 2;
            // min2Tiles starts at 2 and passes both checks unchanged, which later yields minTiles
            // 2 and checkerPeriod 1.
            if (min2Tiles < 2)
                min2Tiles = 2;

            if ((min2Tiles & 1) == 1)
                min2Tiles -= 1;

            double Density01 = Clamp01(Density);
            // SmoothStep01 eases Mode near its ends: 0.25 becomes 0.15625, 0.5 stays 0.5 and 0.75
            // becomes 0.84375.
            double Mode01 = SmoothStep01(Clamp01(Mode));

            // Все регионы привязываем к одной локальной плоскости.
            Plane basePlane;
            // Only the first region supplies the plane. If it fails, the run returns nothing even
            // when other regions are usable.
            if (!TryCurvePlane(regions[0], tol, out basePlane))
                return Curves;

            // toXY and fromXY are inverse maps between basePlane and world XY. The grid is built
            // at Z = 0 because InsideRegion tests containment against Plane.WorldXY.
            Transform toXY = Transform.PlaneToPlane(basePlane, Plane.WorldXY);
            Transform fromXY = Transform.PlaneToPlane(Plane.WorldXY, basePlane);

            var flatRegions = new List<Curve>();

            for (int r = 0; r < regions.Count; r++)
            {
                var c = regions[r].DuplicateCurve();
                if (c == null || !c.IsValid)
                    continue;

                // Transform modifies the duplicate in place, so regions stays in its original
                // plane.
                c.Transform(toXY);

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

                // Moves the start point of each flattened loop before it is stored; the bounding
                // boxes below are taken afterwards.
                MoveClosedCurveSeam(c);

                flatRegions.Add(c);
            }

            if (flatRegions.Count == 0)
                return Curves;

            var boundaries = new List<BoundaryItem>();

            for (int r = 0; r < flatRegions.Count; r++)
            {
                // BoundaryItem pairs the curve with its slightly inflated box. Items with an
                // invalid box are dropped so later box checks can rely on Box.
                var item = new BoundaryItem(flatRegions[r]);
                if (item.Box.IsValid)
                    boundaries.Add(item);
            }

            if (boundaries.Count == 0)
                return Curves;

            // Общий bbox всех регионов.
            var overall = BoundingBox.Empty;

            // The union of all region boxes defines the grid extent. It starts empty and takes the
            // first valid box directly, because Union on an empty box is not relied on.
            for (int i = 0; i < boundaries.Count; i++)
            {
                var bb = boundaries[i].Box;
                if (!bb.IsValid)
                    continue;

                if (!overall.IsValid)
                    overall = bb;
                else
                    overall.Union(bb);
            }

            if (!overall.IsValid)
                return Curves;

            double spanX = overall.Max.X - overall.Min.X;
            double spanY = overall.Max.Y - overall.Min.Y;

            // A region set that is flat in X or Y (within tolerance) cannot host square tiles.
            if (spanX <= tol || spanY <= tol)
                return Curves;

            // Размер тайла.
            //
            // Чем выше Density, тем больше делений короткой стороны
            // и тем мельче тайл.
            int divisions = (int)Math.Round(Lerp(6.0, 90.0, Density01));
            if (divisions < 3)
                divisions = 3;

            // The short side is split into 6 to 90 parts. Density 0.3 gives round(6 + 84 * 0.3) =
            // round(31.2) = 31 divisions, so a 60 by 60 box gets tiles of about 1.94.
            double tile = Math.Min(spanX, spanY) / divisions;

            if (tile <= tol)
                return Curves;

            // The grid extends two and a half tiles past the box on every side, so arcs reaching
            // the boundary edges come from whole tiles.
            double margin = tile * 2.5;

            var center = overall.Center;

            // Example: spans 60 by 60 with Density 0 give tile 10 and margin 25. ceil((60 + 50) /
            // 10) = 11, plus 4 is 15, which is odd and becomes 16 below.
            int tilesX = Math.Max(
                4,
                (int)Math.Ceiling((spanX + margin * 2.0) / tile) + 4);

            int tilesY = Math.Max(
                4,
                (int)Math.Ceiling((spanY + margin * 2.0) / tile) + 4);

            // После ceiling никогда не даём нечётное количество тайлов.
            if ((tilesX & 1) == 1)
                tilesX += 1;

            if ((tilesY & 1) == 1)
                tilesY += 1;

            // Centres the grid on the box. In the 16-tile example startX is center.X minus 80, so
            // the grid runs 50 units beyond each side of the 60-wide box.
            double startX = center.X - tilesX * tile * 0.5;
            double startY = center.Y - tilesY * tile * 0.5;

            // Mode.
            double bulge = Lerp(0.25, 1.10, Mode01);
            // Mode 0 gives bulge 0.25 and pow 1.6, Mode 1 gives 1.10 and 0.85, and Mode 0.5 gives
            // 0.675 and 1.225. Higher Mode pushes the arc control point farther from its corner.
            double pow = Lerp(1.60, 0.85, Mode01);

            int minTiles = Math.Max(2, min2Tiles);
            // With minTiles 2, checkerPeriod is 1, so tx and ty below equal i and j.
            int checkerPeriod = Math.Max(1, minTiles / 2);

            // Генерируем только полезные тайлы.
            var raw2D = new List<Curve>(tilesX * tilesY * 2);

            // Each tile holds up to two arcs, which is why raw2D is sized tilesX * tilesY * 2.
            for (int j = 0; j < tilesY; j++)
            {
                for (int i = 0; i < tilesX; i++)
                {
                    double x0 = startX + i * tile;
                    double y0 = startY + j * tile;

                    // The test box covers the tile plus one tile on every side, so tiles just
                    // outside the region box are still kept when they lie that close.
                    var tileBox = new BoundingBox(
                        new Point3d(x0 - tile, y0 - tile, 0.0),
                        new Point3d(x0 + tile * 2.0, y0 + tile * 2.0, 0.0));

                    if (!BoxIntersectsBoundaryBox(tileBox, overall, tol))
                        continue;

                    // Tile corners, named by x then y offset: c00 is bottom-left and c11 is
                    // top-right.
                    Point3d c00 = new Point3d(x0, y0, 0.0);
                    Point3d c10 = new Point3d(x0 + tile, y0, 0.0);
                    Point3d c11 = new Point3d(x0 + tile, y0 + tile, 0.0);
                    Point3d c01 = new Point3d(x0, y0 + tile, 0.0);

                    int tx = i / checkerPeriod;
                    int ty = j / checkerPeriod;

                    // bit starts as the parity of i + j and flips when i / 2 + j / 2 is odd. Along
                    // row j = 0, i = 0..7 gives bits 0, 1, 1, 0, 0, 1, 1, 0.
                    int bit = ((tx ^ ty) & 1);

                    if (((i / minTiles + j / minTiles) & 1) == 1)
                        bit ^= 1;

                    // Bit 0 puts one arc around c00 and one around c11, both running between c10
                    // and c01. Bit 1 uses the other diagonal, with arcs around c10 and c01 joining
                    // c11 and c00.
                    if (bit == 0)
                    {
                        var qA = QuarterBulge(
                            c00,
                            c10,
                            c01,
                            bulge,
                            pow);

                        var qB = QuarterBulge(
                            c11,
                            c01,
                            c10,
                            bulge,
                            pow);

                        // Each arc is clipped to the boundaries at once, and only its inside
                        // pieces reach raw2D.
                        if (qA != null)
                            AddTrimmed(raw2D, qA, boundaries, tol);

                        if (qB != null)
                            AddTrimmed(raw2D, qB, boundaries, tol);
                    }
                    else
                    {
                        var qA = QuarterBulge(
                            c10,
                            c11,
                            c00,
                            bulge,
                            pow);

                        var qB = QuarterBulge(
                            c01,
                            c00,
                            c11,
                            bulge,
                            pow);

                        if (qA != null)
                            AddTrimmed(raw2D, qA, boundaries, tol);

                        if (qB != null)
                            AddTrimmed(raw2D, qB, boundaries, tol);
                    }
                }
            }

            // Поднимаем общую сетку обратно в плоскость исходных регионов.
            for (int i = 0; i < raw2D.Count; i++)
            {
                var c = raw2D[i];

                if (c == null || !c.IsValid)
                    continue;

                // Убираем короткие артефакты trimming.
                if (c.GetLength() <= tol * 3.0)
                    continue;

                // Pieces are trimmed copies owned by this list, so they are moved back to the
                // boundary plane in place.
                c.Transform(fromXY);
                Curves.Add(c);
            }

            return Curves;
        }

        /// <summary>
        /// Returns a degree-2 curve from edge1 to edge2 whose middle control point sits on the
        /// bisector of the corner angle. It returns null for a zero-length side or an unusable
        /// direction.
        /// </summary>
        private static Curve QuarterBulge(
            Point3d corner,
            Point3d edge1,
            Point3d edge2,
            double bulge,
            double pow)
        {
            var v1 = edge1 - corner;
            var v2 = edge2 - corner;

            // Only the in-plane length counts, so a Z offset cannot make a side look long enough.
            v1.Z = 0.0;
            v2.Z = 0.0;

            double L1 = v1.Length;
            double L2 = v2.Length;

            if (L1 <= RhinoMath.ZeroTolerance || L2 <= RhinoMath.ZeroTolerance)
                return null;

            Vector3d dirA = edge1 - corner;
            Vector3d dirB = edge2 - corner;

            if (!dirA.Unitize())
                return null;

            if (!dirB.Unitize())
                return null;

            // For square tiles dirA and dirB are perpendicular, so their sum points along the tile
            // diagonal away from the corner.
            Vector3d cornerDir = dirA + dirB;
            cornerDir.Z = 0.0;

            if (!cornerDir.Unitize())
                return null;

            // Using the shorter side keeps the control point within reach of both sides when the
            // tile is not square.
            double safeLen = Math.Min(L1, L2);

            // pow управляет тем, насколько далеко от угла уходит контрольная точка.
            double powMul = Math.Pow(0.70710678118654757, pow);

            // The constant is below 1, so a larger pow shrinks powMul. For a square tile the chord
            // between edge1 and edge2 crosses the diagonal tile/√2 from the corner; a cornerOffset
            // below that fraction bends the arc toward the corner, and a larger one bends it away.
            double cornerOffset = bulge * powMul;

            Point3d control = corner + cornerDir * (safeLen * cornerOffset);

            var pts = new List<Point3d>(3);

            pts.Add(edge1);
            pts.Add(control);
            pts.Add(edge2);

            // Three control points with degree 2 give a single quadratic span that starts at
            // edge1, ends at edge2 and is pulled toward control.
            var q = NurbsCurve.Create(
                false,
                2,
                pts);

            if (q == null || !q.IsValid)
                return null;

            return q;
        }

        /// <summary>
        /// Appends only the valid inside pieces of c to dst; nothing is added when trimming yields
        /// no pieces.
        /// </summary>
        private static void AddTrimmed(
            List<Curve> dst,
            Curve c,
            List<BoundaryItem> boundaries,
            double tol)
        {
            List<Curve> trimmed = TrimCurveToBoundary(c, boundaries, tol);

            if (trimmed == null || trimmed.Count == 0)
                return;

            for (int i = 0; i < trimmed.Count; i++)
            {
                if (trimmed[i] != null && trimmed[i].IsValid)
                    dst.Add(trimmed[i]);
            }
        }

        /// <summary>
        /// Splits c at its crossings with every nearby boundary and keeps each span whose midpoint
        /// and samples fall inside the even-odd region. The input curve is duplicated, so c is left
        /// unchanged.
        /// </summary>
        private static List<Curve> TrimCurveToBoundary(
            Curve c,
            List<BoundaryItem> boundaries,
            double tol)
        {
            var result = new List<Curve>();

            if (c == null || !c.IsValid)
                return result;

            if (boundaries == null || boundaries.Count == 0)
                return result;

            var curve = c.DuplicateCurve();
            if (curve == null || !curve.IsValid)
                return result;

            var curveBox = curve.GetBoundingBox(true);
            if (!curveBox.IsValid)
                return result;

            // Inflating by two tolerances keeps boundaries that only touch the curve's box in the
            // intersection pass.
            curveBox.Inflate(tol * 2.0);

            // Split parameters start with the domain ends, so a curve that never crosses a
            // boundary stays one span and is kept or dropped as a whole.
            var k = new List<double>();
            k.Add(curve.Domain.T0);
            k.Add(curve.Domain.T1);

            for (int i = 0; i < boundaries.Count; i++)
            {
                var bd = boundaries[i];
                if (bd == null || bd.Curve == null || !bd.Curve.IsValid)
                    continue;

                // Cheap box rejection before the costly curve-curve intersection.
                if (!BoxIntersectsBoundaryBox(curveBox, bd.Box, tol))
                    continue;

                var ii = Intersection.CurveCurve(
                    curve,
                    bd.Curve,
                    tol,
                    tol);

                if (ii == null || ii.Count == 0)
                    continue;

                for (int v = 0; v < ii.Count; v++)
                {
                    if (ii[v] == null)
                        continue;

                    if (ii[v].IsPoint)
                    {
                        // Hits at or beyond the ends are nudged just inside the domain, so a split
                        // never lands exactly on an endpoint.
                        double t0 = NormalizeParameterInsideDomain(curve, ii[v].ParameterA, tol);
                        AddUnique(k, t0, tol * 0.01);
                    }
                    else if (ii[v].IsOverlap)
                    {
                        // For an overlap, both ends of the overlapping stretch on this curve
                        // become split points.
                        double a = NormalizeParameterInsideDomain(curve, ii[v].OverlapA.T0, tol);
                        double b = NormalizeParameterInsideDomain(curve, ii[v].OverlapA.T1, tol);

                        AddUnique(k, a, tol * 0.01);
                        AddUnique(k, b, tol * 0.01);
                    }
                }
            }

            // Intersections arrive per boundary in any order; sorting puts the spans in parameter
            // order before the near-duplicate pass.
            k.Sort();

            var cleanK = new List<double>();

            // The merge tolerance is tol * 0.01 and is compared in parameter units, not model
            // distance.
            for (int i = 0; i < k.Count; i++)
                AddUnique(cleanK, k[i], tol * 0.01);

            for (int i = 0; i < cleanK.Count - 1; i++)
            {
                double a = cleanK[i];
                double b = cleanK[i + 1];

                if (Math.Abs(b - a) <= tol * 0.01)
                    continue;

                // The midpoint of a span decides inside or outside, which holds because no
                // boundary crosses between two consecutive split points.
                double mid = (a + b) * 0.5;
                Point3d mp = curve.PointAt(mid);

                if (!InsideRegion(mp, boundaries, tol))
                    continue;

                Curve part = null;

                try
                {
                    // Trim can throw on odd input; such spans are skipped like an invalid result.
                    part = curve.Trim(a, b);
                }
                catch
                {
                    part = null;
                }

                if (part == null || !part.IsValid)
                    continue;

                if (part.GetLength() <= tol * 3.0)
                    continue;

                // A second check on five samples catches spans whose midpoint is inside while most
                // of the span is not.
                if (!CurveSamplesInside(part, boundaries, tol))
                    continue;

                result.Add(part);
            }

            return result;
        }

        /// <summary>
        /// Returns true when at least four of five evenly spaced samples on c lie inside the
        /// boundaries, allowing one sample to miss near a tangent or corner.
        /// </summary>
        private static bool CurveSamplesInside(
            Curve c,
            List<BoundaryItem> boundaries,
            double tol)
        {
            if (c == null || !c.IsValid)
                return false;

            const int sampleCount = 5;
            int inside = 0;

            double t0 = c.Domain.T0;
            double t1 = c.Domain.T1;

            for (int i = 0; i < sampleCount; i++)
            {
                // Samples sit at the centres of five equal parameter slices: u = 0.1, 0.3, 0.5,
                // 0.7, 0.9, never at the endpoints.
                double u = (i + 0.5) / sampleCount;
                double t = t0 + (t1 - t0) * u;

                Point3d p = c.PointAt(t);

                if (InsideRegion(p, boundaries, tol))
                    inside++;
            }

            return inside >= sampleCount - 1;
        }

        /// <summary>
        /// Even-odd test over all boundaries: a point inside one loop is inside, and a point inside
        /// both an outer loop and a hole within it gives a count of 2 and is outside.
        /// </summary>
        private static bool InsideRegion(
            Point3d p,
            List<BoundaryItem> boundaries,
            double tol)
        {
            int inside = 0;

            for (int i = 0; i < boundaries.Count; i++)
            {
                var bd = boundaries[i];
                if (bd == null || bd.Curve == null || !bd.Curve.IsValid)
                    continue;

                // A point outside a boundary's box widened by tol cannot be inside that curve, so
                // Contains is skipped.
                if (bd.Box.IsValid)
                {
                    if (p.X < bd.Box.Min.X - tol)
                        continue;

                    if (p.X > bd.Box.Max.X + tol)
                        continue;

                    if (p.Y < bd.Box.Min.Y - tol)
                        continue;

                    if (p.Y > bd.Box.Max.Y + tol)
                        continue;
                }

                // Containment is measured in world XY, which is why Run flattens regions and arcs
                // to that plane first.
                var containment = bd.Curve.Contains(
                    p,
                    Plane.WorldXY,
                    tol);

                // A point on any boundary counts as inside at once, whatever the parity from other
                // loops.
                if (containment == PointContainment.Coincident)
                    return true;

                if (containment == PointContainment.Inside)
                    inside++;
            }

            return (inside & 1) == 1;
        }

        /// <summary>
        /// Finds the plane of a closed curve: first through TryGetPlane, then by fitting a plane to
        /// samples. The fitted plane is rejected when any sample deviates more than ten tolerances.
        /// </summary>
        private static bool TryCurvePlane(
            Curve c,
            double tol,
            out Plane pl)
        {
            pl = Plane.Unset;

            if (c == null || !c.IsValid)
                return false;

            try
            {
                // TryGetPlane can throw on some curves; that case falls through to the point fit.
                if (c.TryGetPlane(out pl, tol) && pl.IsValid)
                    return true;
            }
            catch
            {
            }

            var pts = new List<Point3d>();

            const int sampleCount = 32;

            double t0 = c.Domain.T0;
            double t1 = c.Domain.T1;

            for (int i = 0; i < sampleCount; i++)
            {
                // u runs from 0 to 1 inclusive in 31 steps, so both domain ends are sampled.
                double u = (double)i / (sampleCount - 1);
                double t = t0 + (t1 - t0) * u;

                pts.Add(c.PointAt(t));
            }

            Plane fitted;
            double maxDeviation;

            var fit = Plane.FitPlaneToPoints(
                pts,
                out fitted,
                out maxDeviation);

            if (fit != PlaneFitResult.Success)
                return false;

            if (maxDeviation > tol * 10.0)
                return false;

            pl = fitted;
            return pl.IsValid;
        }

        /// <summary>
        /// Turns one input object into closed curves appended to curves. Known geometry types are
        /// tried first, then Grasshopper goo casts, then any non-string enumerable is walked
        /// recursively.
        /// </summary>
        private static void CollectCurves(object x, List<Curve> curves)
        {
            if (x == null || curves == null)
                return;

            double tol = DocTol();

            // Wrapped Grasshopper values are opened first, so the type checks below see the
            // underlying geometry where it is available.
            object v = Unwrap(x);
            if (v == null)
                return;

            if (v is Curve)
            {
                AddClosedCurve((Curve)v, curves, tol);
                return;
            }

            if (v is Circle)
            {
                Circle cc = (Circle)v;

                if (cc.IsValid)
                    AddClosedCurve(cc.ToNurbsCurve(), curves, tol);

                return;
            }

            if (v is Rectangle3d)
            {
                Rectangle3d r = (Rectangle3d)v;

                if (r.IsValid)
                    AddClosedCurve(r.ToNurbsCurve(), curves, tol);

                return;
            }

            // A box becomes a closed Brep, so its curve comes from the largest face's outer loop
            // in CollectBrepBoundaries.
            if (v is Box)
            {
                Box bb = (Box)v;

                if (bb.IsValid)
                {
                    Brep b = bb.ToBrep();

                    if (b != null)
                        CollectBrepBoundaries(b, curves, tol);
                }

                return;
            }

            if (v is Polyline)
            {
                Polyline pl = (Polyline)v;

                if (pl.IsValid)
                    AddClosedCurve(new PolylineCurve(pl), curves, tol);

                return;
            }

            if (v is Line)
            {
                Line ln = (Line)v;

                if (ln.IsValid)
                    AddClosedCurve(new LineCurve(ln), curves, tol);

                return;
            }

            // An open arc or line only survives if MakeClosed can close it within tolerance in
            // AddClosedCurve.
            if (v is Arc)
            {
                Arc a = (Arc)v;

                if (a.IsValid)
                    AddClosedCurve(new ArcCurve(a), curves, tol);

                return;
            }

            if (v is Ellipse)
            {
                Ellipse e = (Ellipse)v;

                if (e.IsValid)
                    AddClosedCurve(e.ToNurbsCurve(), curves, tol);

                return;
            }

            // Brep is tested before BrepFace, Surface and Extrusion, and each of those is
            // converted to a Brep and handled the same way.
            Brep brep = v as Brep;
            if (brep != null)
            {
                CollectBrepBoundaries(brep, curves, tol);
                return;
            }

            BrepFace face = v as BrepFace;
            if (face != null)
            {
                Brep fb = face.DuplicateFace(false);

                if (fb != null)
                    CollectBrepBoundaries(fb, curves, tol);

                return;
            }

            Surface s = v as Surface;
            if (s != null)
            {
                Brep sb = s.ToBrep();

                if (sb != null)
                    CollectBrepBoundaries(sb, curves, tol);

                return;
            }

            Extrusion ext = v as Extrusion;
            if (ext != null)
            {
                Brep eb = ext.ToBrep();

                if (eb != null)
                    CollectBrepBoundaries(eb, curves, tol);

                return;
            }

            Mesh mesh = v as Mesh;
            if (mesh != null)
            {
                CollectMeshBoundaries(mesh, curves, tol);
                return;
            }

            if (v is Grasshopper.Kernel.Types.GH_Circle)
            {
                var ghc = (Grasshopper.Kernel.Types.GH_Circle)v;
                var cc = ghc.Value;

                if (cc.IsValid)
                    AddClosedCurve(cc.ToNurbsCurve(), curves, tol);

                return;
            }

            if (v is Grasshopper.Kernel.Types.GH_Rectangle)
            {
                var ghr = (Grasshopper.Kernel.Types.GH_Rectangle)v;
                var r = ghr.Value;

                if (r.IsValid)
                    AddClosedCurve(r.ToNurbsCurve(), curves, tol);

                return;
            }

            if (v is Grasshopper.Kernel.Types.GH_Box)
            {
                var ghb = (Grasshopper.Kernel.Types.GH_Box)v;
                var b = ghb.Value;

                if (b.IsValid)
                {
                    Brep bb = b.ToBrep();

                    if (bb != null)
                        CollectBrepBoundaries(bb, curves, tol);
                }

                return;
            }

            // Goo that none of the direct checks matched is cast to curve, circle, rectangle and
            // box in that order; the first successful cast wins.
            Grasshopper.Kernel.Types.IGH_Goo goo = v as Grasshopper.Kernel.Types.IGH_Goo;
            if (goo != null)
            {
                Curve cc;
                if (goo.CastTo(out cc) && cc != null && cc.IsValid)
                {
                    AddClosedCurve(cc, curves, tol);
                    return;
                }

                Circle circ;
                if (goo.CastTo(out circ) && circ.IsValid)
                {
                    AddClosedCurve(circ.ToNurbsCurve(), curves, tol);
                    return;
                }

                Rectangle3d rec;
                if (goo.CastTo(out rec) && rec.IsValid)
                {
                    AddClosedCurve(rec.ToNurbsCurve(), curves, tol);
                    return;
                }

                Box box;
                if (goo.CastTo(out box) && box.IsValid)
                {
                    Brep bb = box.ToBrep();

                    if (bb != null)
                        CollectBrepBoundaries(bb, curves, tol);

                    return;
                }
            }

            IEnumerable en = v as IEnumerable;
            // Strings are excluded because a string is enumerable and would otherwise be walked
            // character by character.
            if (en != null && !(v is string))
            {
                foreach (var item in en)
                    CollectCurves(item, curves);
            }
        }

        /// <summary>
        /// Adds a closed duplicate of input, leaving the caller's curve untouched. Open curves get
        /// one MakeClosed attempt, and closed results of four tolerances or less are rejected.
        /// </summary>
        private static void AddClosedCurve(
            Curve input,
            List<Curve> curves,
            double tol)
        {
            if (input == null || !input.IsValid || curves == null)
                return;

            var c = input.DuplicateCurve();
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
        /// Prefers the Brep's naked edges, joined into loops. A closed Brep has none, so it falls
        /// back to the outer loop of its largest-area face, and then to all edges joined.
        /// </summary>
        private static void CollectBrepBoundaries(
            Brep brep,
            List<Curve> curves,
            double tol)
        {
            if (brep == null || !brep.IsValid || curves == null)
                return;

            Curve[] naked = null;

            try
            {
                // Both outer and inner naked edges are taken, so holes in an open surface also
                // become boundary loops.
                naked = brep.DuplicateNakedEdgeCurves(true, true);
            }
            catch
            {
                naked = null;
            }

            if (naked != null && naked.Length > 0)
            {
                AddJoinedCurves(naked, curves, tol);
                return;
            }

            // bestArea starts below zero so the first face with computed area is always chosen.
            int bestFace = -1;
            double bestArea = -1.0;

            for (int f = 0; f < brep.Faces.Count; f++)
            {
                Brep face = null;

                try
                {
                    face = brep.Faces[f].DuplicateFace(false);
                }
                catch
                {
                    face = null;
                }

                if (face == null || !face.IsValid)
                    continue;

                AreaMassProperties a = null;

                try
                {
                    a = AreaMassProperties.Compute(face);
                }
                catch
                {
                    a = null;
                }

                if (a != null && a.Area > bestArea)
                {
                    bestArea = a.Area;
                    bestFace = f;
                }
            }

            if (bestFace >= 0)
            {
                var face = brep.Faces[bestFace];

                for (int l = 0; l < face.Loops.Count; l++)
                {
                    var loop = face.Loops[l];

                    if (loop == null)
                        continue;

                    // Only outer loops are used here, so holes of the chosen face are not added.
                    if (loop.LoopType != BrepLoopType.Outer)
                        continue;

                    Curve c = null;

                    try
                    {
                        c = loop.To3dCurve();
                    }
                    catch
                    {
                        c = null;
                    }

                    if (c != null && c.IsValid)
                        AddClosedCurve(c, curves, tol);
                }

                return;
            }

            // Reached only when no face yields an area.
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
                AddJoinedCurves(edges, curves, tol);
        }

        /// <summary>
        /// Joins curve pieces within four tolerances and adds each closed result. If joining gives
        /// nothing, the raw pieces are tried one by one.
        /// </summary>
        private static void AddJoinedCurves(
            Curve[] input,
            List<Curve> curves,
            double tol)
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
                    AddClosedCurve(joined[i], curves, tol);

                return;
            }

            for (int i = 0; i < input.Length; i++)
                AddClosedCurve(input[i], curves, tol);
        }

        /// <summary>
        /// Adds each naked-edge polyline of the mesh as a closed curve; a mesh without naked edges
        /// adds nothing.
        /// </summary>
        private static void CollectMeshBoundaries(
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
            catch
            {
                naked = null;
            }

            if (naked == null || naked.Length == 0)
                return;

            for (int i = 0; i < naked.Length; i++)
            {
                var pl = naked[i];

                if (!pl.IsValid)
                    continue;

                AddClosedCurve(new PolylineCurve(pl), curves, tol);
            }
        }

        /// <summary>
        /// Peels Grasshopper wrappers recursively until a plain value remains. Recursion stops when
        /// ScriptVariable returns null, throws, or returns the same object.
        /// </summary>
        private static object Unwrap(object x)
        {
            if (x == null)
                return null;

            var ghw = x as Grasshopper.Kernel.Types.GH_ObjectWrapper;
            if (ghw != null)
                return Unwrap(ghw.Value);

            var goo = x as Grasshopper.Kernel.Types.IGH_Goo;

            if (goo != null)
            {
                try
                {
                    object sv = goo.ScriptVariable();

                    // The reference check stops endless recursion on goo whose script variable is
                    // itself.
                    if (sv != null && sv != x)
                        return Unwrap(sv);
                }
                catch
                {
                }
            }

            return x;
        }

        /// <summary>
        /// Clamps t into the curve domain, pulling values at or past either end inward by a small
        /// eps; t is returned unchanged for a null curve or a near-zero domain.
        /// </summary>
        private static double NormalizeParameterInsideDomain(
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

            // Не ставим параметр ровно на endpoint.
            double eps = Math.Max(tol * 0.01, len * 1e-7);

            // eps is the larger of tol * 0.01 and a ten-millionth of the domain: with tol 0.001
            // and domain 0..1 it is 1e-5, so t = 0 becomes 0.00001.
            if (t <= a)
                return a + eps;

            if (t >= b)
                return b - eps;

            return t;
        }

        /// <summary>
        /// Linear scan that adds value only if no existing entry lies within tolerance, so the
        /// first of several close values is the one kept.
        /// </summary>
        private static void AddUnique(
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
        /// Moves the seam of a closed curve to 13.7 percent of its domain; errors are ignored and
        /// leave the curve as it was.
        /// </summary>
        private static void MoveClosedCurveSeam(Curve c)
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
        /// Overlap test in X and Y only, with each box widened by tol; Z is ignored because all
        /// grid work is planar.
        /// </summary>
        private static bool BoxIntersectsBoundaryBox(
            BoundingBox a,
            BoundingBox b,
            double tol)
        {
            if (!a.IsValid || !b.IsValid)
                return false;

            if (a.Max.X < b.Min.X - tol)
                return false;

            if (a.Min.X > b.Max.X + tol)
                return false;

            if (a.Max.Y < b.Min.Y - tol)
                return false;

            if (a.Min.Y > b.Max.Y + tol)
                return false;

            return true;
        }

        /// <summary>
        /// Pairs a flattened boundary curve with its box, inflated by a fixed 0.001 in model units
        /// for the quick rejections.
        /// </summary>
        private class BoundaryItem
        {
            public Curve Curve;
            public BoundingBox Box;

            public BoundaryItem(Curve curve)
            {
                Curve = curve;
                Box = curve.GetBoundingBox(true);

                if (Box.IsValid)
                    Box.Inflate(0.001);
            }
        }

        /// <summary>
        /// Returns the active document's absolute tolerance, or 0.001 when there is no document,
        /// the tolerance is not positive, or reading it throws.
        /// </summary>
        private static double DocTol()
        {
            try
            {
                var doc = Rhino.RhinoDoc.ActiveDoc;
                if (doc != null && doc.ModelAbsoluteTolerance > RhinoMath.ZeroTolerance)
                    return doc.ModelAbsoluteTolerance;
            }
            catch
            {
            }

            return 0.001;
        }

        private static double Clamp01(double x)
        {
            if (x < 0.0)
                return 0.0;

            if (x > 1.0)
                return 1.0;

            return x;
        }

        private static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Cubic ease 3t² − 2t³ over the clamped input: 0 and 1 map to themselves and the slope is
        /// zero at both ends.
        /// </summary>
        private static double SmoothStep01(double t)
        {
            t = Clamp01(t);
            return t * t * (3.0 - 2.0 * t);
        }

        protected override Bitmap Icon
        {
            get { return IconLoader.Load(GetType()); }
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this Guid, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("9FEC7AF4-59AA-4B50-8B53-62067F92B6D6"); }
        }
    }
}

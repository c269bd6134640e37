/*
 * Turns an image into a staggered hexagonal grid of small closed curves for Grasshopper, with each
 * curve's size and shape driven by local darkness and edge strength. SolveInstance reads the eight
 * inputs, RunScript does all the work into a list of curves, and SolveInstance then unpacks that
 * list into the single output. RunScript first normalizes the optional shape curves to unit size
 * at the origin and samples them into matching point rings. It then loads, grays, blurs,
 * gamma-corrects and edge-detects the image, and at each grid point builds, places and simplifies
 * one curve. Unit shapes and the bitmap are disposed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;
using Grasshopper.Kernel;

namespace CncPath
{
    /// <summary>
    /// Has no fields, so nothing carries over between solutions; every value lives in RunScript's
    /// locals.
    /// </summary>
    public class Shape : GH_Component
    {
        public Shape() : base("Shape", "Shape", "Image strip pattern generator", "CNC.Path", "ImageStrips")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // SolveInstance reads inputs by these registration indices 0 to 7, so the order here
            // and the GetData calls must stay in step.
            p.AddTextParameter("ImgPath", "P", "Image file path", GH_ParamAccess.item, string.Empty);
            // RunScript clamps Level to 0-1 and uses it twice: to set the row count and as the
            // centre of the window that picks how far each curve morphs from shape A toward shape
            // B.
            p.AddNumberParameter("Level", "L", "Threshold / detail level 0-1", GH_ParamAccess.item, 0.5);
            // A value of zero or less turns off downscaling, and the image is processed at its
            // full width.
            p.AddIntegerParameter("MaxWidth", "W", "Maximum image width used for processing", GH_ParamAccess.item, 800);
            // A negative radius is treated as zero, which skips the blur.
            p.AddIntegerParameter("BlurRadius", "R", "Small blur radius before processing", GH_ParamAccess.item, 0);
            // Besides the lookup table, Gamma picks the edge gain, contrast exponents and fill
            // window width through fixed thresholds at 0.9, 0.95, 1.0 and 1.3.
            p.AddNumberParameter("Gamma", "G", "Gamma correction value", GH_ParamAccess.item, 1.0);
            // When true, darkness is inverted before it feeds radius and fill, so light areas get
            // the large curves.
            p.AddBooleanParameter("Flip", "F", "Flip shape mapping", GH_ParamAccess.item, false);
            p.AddCurveParameter("ShapeA", "A", "First source shape curve", GH_ParamAccess.item);
            p.AddCurveParameter("ShapeB", "B", "Second source shape curve", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Generated curve output", GH_ParamAccess.list);
        }

        /// <summary>
        /// Each local starts at the same value as the registered default, and it keeps that value
        /// if GetData collects nothing.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string ImgPath = string.Empty;
            double Level = 0.5;
            int MaxWidth = 800;
            int BlurRadius = 0;
            double Gamma = 1.0;
            bool Flip = false;
            Curve ShapeA = null;
            Curve ShapeB = null;
            object Curves = null;

            DA.GetData(0, ref ImgPath);
            DA.GetData(1, ref Level);
            DA.GetData(2, ref MaxWidth);
            DA.GetData(3, ref BlurRadius);
            DA.GetData(4, ref Gamma);
            DA.GetData(5, ref Flip);
            DA.GetData(6, ref ShapeA);
            DA.GetData(7, ref ShapeB);

            // RunScript always sets Curves to a List of Curve, so the enumerable branch below is
            // the normal path.
            RunScript(ImgPath, Level, MaxWidth, BlurRadius, Gamma, Flip, ShapeA, ShapeB, ref Curves);

            // Handle IEnumerable output properly
            if (Curves is System.Collections.IEnumerable enumerable && !(Curves is string))
            {
                // String is excluded because it is enumerable too and would otherwise be split
                // into characters.
                var list = new List<object>();
                foreach (var item in enumerable) list.Add(item);
                DA.SetDataList(0, list);
                return;
            }

            DA.SetData(0, Curves);
        }

        /// <summary>
        /// Pipeline order matters: shapes are prepared before the try, so the finally block can
        /// dispose them even when image loading throws. Any such exception still leaves RunScript
        /// after that cleanup.
        /// </summary>
        private void RunScript(string ImgPath, double Level, int MaxWidth, int BlurRadius, double Gamma, bool Flip, Curve ShapeA, Curve ShapeB, ref object Curves)
        {
            // Curves is assigned before the early returns, so a blank or missing path gives an
            // empty list rather than null.
            var curves = new List<Curve>(4096);
            Curves = curves;

            if (string.IsNullOrWhiteSpace(ImgPath)) return;
            if (!File.Exists(ImgPath)) return;

            if (Level < 0) Level = 0;
            if (Level > 1) Level = 1;

            // Maps Level linearly onto 2 to 60 rows. For example, Level 0 gives 2, Level 0.5 gives
            // round(31) = 31, and Level 1 gives 60.
            int rows = (int)Math.Round(2 + Level * (60 - 2));
            if (rows < 2) rows = 2;
            if (rows > 60) rows = 60;

            int blurR = BlurRadius < 0 ? 0 : BlurRadius;

            // Both tolerances are used only by HH_SimplifyCurve on each placed curve.
            double tol = HH_DocTol();
            double angTol = RhinoMath.ToRadians(2.0);

            Bitmap bmp = null;
            Curve baseUnitShape = null;
            Curve targetUnitShape = null;

            // Each shape is copied, flattened to the world XY plane, centred at the origin and
            // scaled so its largest half-extent is 1. That lets a uniform scale by r give a shape
            // about r in radius.
            bool hasBaseShape = HH_PrepareShapeUnit(ShapeA, out baseUnitShape);
            bool hasTargetShape = HH_PrepareShapeUnit(ShapeB, out targetUnitShape);

            Point3d[] basePts = null;
            Point3d[] targetPts = null;
            bool canMorph = false;

            // Both rings must share this count, because HH_MorphCurveFromPointRings pairs points
            // by index.
            int ringSamples = 96;

            if (hasBaseShape)
            {
                basePts = HH_SampleClosedCurveXY(baseUnitShape, ringSamples);
                // A shape that cannot be sampled is dropped, and the code falls back to shape A
                // alone or to a circle.
                if (basePts == null)
                {
                    hasBaseShape = false;
                    if (baseUnitShape != null) { baseUnitShape.Dispose(); baseUnitShape = null; }
                }
            }

            if (hasTargetShape)
            {
                targetPts = HH_SampleClosedCurveXY(targetUnitShape, ringSamples);
                if (targetPts == null)
                {
                    hasTargetShape = false;
                    if (targetUnitShape != null) { targetUnitShape.Dispose(); targetUnitShape = null; }
                }
            }

            // Alignment may reverse and rotate targetPts, so that each base point pairs with the
            // nearest target point and the morphs do not twist.
            if (hasBaseShape && hasTargetShape && basePts != null && targetPts != null)
            {
                HH_AlignPointRings(ref basePts, ref targetPts);
                canMorph = true;
            }

            try
            {
                bmp = HH_LoadBitmapScaled24bpp(ImgPath, MaxWidth);

                byte[,] G;
                int w, h;
                // G is indexed [row, column], with row 0 at the top of the image.
                HH_Gray255(bmp, out G, out w, out h);

                if (blurR > 0) G = HH_BlurBoxFast(G, blurR);
                if (Math.Abs(Gamma - 1.0) > 1e-9) G = HH_GammaLUT(G, Gamma);

                // Edge strengths come out in 0-1, with the strongest edge in the image equal to 1.
                float[,] E = HH_SobelEdge01(G, w, h);

                // Grid spacing in pixels, from width and row count. For example, w = 800 and rows
                // = 31 give 800 / 68.2, about 11.73, which stays within the 3-22 clamp.
                double cell = w / (rows * 2.2);
                if (cell < 3) cell = 3;
                if (cell > 22) cell = 22;

                double shapeSize = cell;
                if (shapeSize < 2.5) shapeSize = 2.5;
                if (shapeSize > 35.0) shapeSize = 35.0;

                double cellX = shapeSize;
                // Row pitch is spacing times sqrt(3)/2. Together with the half-spacing offset on
                // odd rows, this packs the points in a hexagonal pattern.
                double cellY = shapeSize * 0.866025403784;
                // The largest radius, 0.55 of the spacing, gives a diameter of 1.1 spacings, so
                // the biggest neighbouring curves can overlap slightly.
                double maxRadius = shapeSize * 0.55;
                double minRadius = shapeSize * 0.08;

                double edgeGain = 0.26;
                if (Gamma < 0.95) edgeGain = 0.24;
                if (Gamma > 1.3) edgeGain = 0.28;

                double contrast = 1.25;
                if (Gamma < 1.0) contrast = 1.1;
                if (Gamma > 1.3) contrast = 1.35;

                int maxShapes = 50000;
                int count = 0;

                // The extra two rows and columns overshoot the image; points past the last pixel
                // are skipped below.
                int rowSpan = (int)Math.Ceiling(h / cellY) + 2;
                int colSpan = (int)Math.Ceiling(w / cellX) + 2;
                int imgWmax = w - 1;
                int imgHmax = h - 1;

                for (int j = 0; j < rowSpan; j++)
                {
                    double y = j * cellY;
                    if (y < 0 || y > imgHmax) continue;

                    double xOff = ((j & 1) == 1) ? cellX * 0.5 : 0.0;

                    for (int i = 0; i < colSpan; i++)
                    {
                        double x = xOff + i * cellX;
                        if (x < 0 || x > imgWmax) continue;

                        // Both samplers interpolate bilinearly at fractional pixel positions.
                        // Darkness is 1 for black and 0 for white.
                        double darkRaw = HH_SampleDark01(G, w, h, x, y);
                        double edgeRaw = HH_SampleEdge01(E, w, h, x, y);

                        double darkMapped = Flip ? (1.0 - darkRaw) : darkRaw;

                        // Radius example: darkRaw 0.6 and edgeRaw 0.5 with gain 0.26 give 0.73,
                        // and 0.73^1.25 is about 0.675. At spacing 11.73 the radius range is 0.94
                        // to 6.45, so r is about 0.94 + 5.51 × 0.675, or about 4.66.
                        double dm = darkMapped + edgeGain * edgeRaw;
                        if (dm < 0) dm = 0;
                        if (dm > 1) dm = 1;
                        dm = Math.Pow(dm, contrast);
                        double r = minRadius + (maxRadius - minRadius) * dm;
                        // Only dm = 0, meaning blank with no edge, lands exactly on minRadius, so
                        // such cells get no curve at all.
                        if (r <= minRadius) continue;

                        // Shape choice weighs edges much more heavily (0.85) than the radius does,
                        // so outlines morph further toward shape B.
                        double threshMod = darkMapped + 0.85 * edgeRaw;
                        if (threshMod < 0) threshMod = 0;
                        if (threshMod > 1) threshMod = 1;

                        double thrContrast = 1.0;
                        if (Gamma < 1.0) thrContrast = 0.85;
                        else if (Gamma > 1.3) thrContrast = 1.25;

                        double thr = Math.Pow(threshMod, thrContrast);

                        double width = 0.18;
                        if (Gamma > 1.3) width = 0.14;
                        if (Gamma < 0.9) width = 0.22;

                        // Fill ramps smoothly across Level ± width. For example, Level 0.5 and
                        // width 0.18 give a window of 0.32 to 0.68, and thr 0.6 gives t of about
                        // 0.778 and fill of about 0.874. Fill 0 means pure shape A and 1 means
                        // pure shape B.
                        double a0 = Level - width;
                        double a1 = Level + width;
                        double fill = HH_SmoothStep(a0, a1, thr);

                        // Image rows grow downward, but model Y grows upward, so Y is mirrored to
                        // keep the picture upright.
                        double yy = h - y;

                        Point3d p = new Point3d(x, yy, 0.0);
                        Curve c = null;

                        if (canMorph)
                        {
                            c = HH_MorphCurveFromPointRings(basePts, targetPts, fill);
                        }
                        else if (hasBaseShape && baseUnitShape != null)
                        {
                            // Duplicated because baseUnitShape is reused for every cell and
                            // disposed in the finally block.
                            c = baseUnitShape.DuplicateCurve();
                        }
                        else
                        {
                            // A radius of 1 matches the unit size of the prepared shapes, so r
                            // scales all three cases alike.
                            Circle circ = new Circle(Plane.WorldXY, Point3d.Origin, 1.0);
                            c = circ.ToNurbsCurve();
                        }

                        if (c == null) continue;

                        // The rightmost transform applies first: scaling about the origin, where
                        // every unit shape is centred, and only then moving to the grid point, so
                        // the centre lands exactly on p.
                        Transform place = Transform.Translation(p.X, p.Y, p.Z) * Transform.Scale(Point3d.Origin, r);
                        if (!c.Transform(place))
                        {
                            c.Dispose();
                            continue;
                        }

                        // May dispose c and return a new curve, so only the returned reference is
                        // used afterwards.
                        c = HH_SimplifyCurve(c, tol, angTol);
                        if (c == null) continue;

                        curves.Add(c);
                        count++;

                        // Caps output at 50000 curves; the outer loop repeats the check so both
                        // loops stop.
                        if (count >= maxShapes) break;
                    }

                    if (count >= maxShapes) break;
                }

                Curves = curves;
            }
            finally
            {
                // The curves already added to the list are not disposed here, because the caller
                // owns them.
                if (baseUnitShape != null) baseUnitShape.Dispose();
                if (targetUnitShape != null) targetUnitShape.Dispose();
                if (bmp != null) bmp.Dispose();
            }
        }

        // ---------- Core helpers ----------

        private double HH_DocTol()
        {
            // Falls back to 0.001 when there is no active document or reading it throws, and never
            // returns less than 1e-6.
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc != null)
                    return Math.Max(1e-6, doc.ModelAbsoluteTolerance);
            }
            catch { }
            return 0.001;
        }

        /// <summary>
        /// Returns either c itself or a replacement, and disposes c only in the polyline branch
        /// where a new curve is built. Simplify returns null when it changes nothing, hence each ??
        /// fallback to the input curve.
        /// </summary>
        private Curve HH_SimplifyCurve(Curve c, double tol, double angTol)
        {
            if (c == null) return null;

            double use = tol; if (use < 1e-6) use = 1e-6;

            if (c is PolylineCurve pl)
            {
                Polyline pln;
                if (pl.TryGetPolyline(out pln))
                {
                    // Drops vertices that lie within tolerance of a straight run. Errors are
                    // ignored and the unreduced polyline is kept.
                    try { pln.ReduceSegments(use); } catch { }
                    Curve res = new PolylineCurve(pln);
                    try { res = res.Simplify(CurveSimplifyOptions.All, use, angTol) ?? res; } catch { }
                    c.Dispose();
                    return res;
                }
                // Reached when the curve is a PolylineCurve but cannot be read as a Polyline.
                try { return pl.Simplify(CurveSimplifyOptions.All, use, angTol) ?? pl; } catch { }
                return pl;
            }

            try { return c.Simplify(CurveSimplifyOptions.All, use, angTol) ?? c; } catch { }
            return c;
        }

        /// <summary>
        /// Cubic Hermite ramp from 0 below a to 1 above b, with reversed bounds swapped first. Its
        /// midpoint maps to 0.5, and its slope is zero at both ends.
        /// </summary>
        private double HH_SmoothStep(double a, double b, double x)
        {
            if (a > b) { double tmp = a; a = b; b = tmp; }
            if (x <= a) return 0.0;
            if (x >= b) return 1.0;
            double t = (x - a) / (b - a);
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Blends each pair of points linearly, keeping only X and Y. It returns null unless both
        /// rings exist, have the same length and hold at least 4 points.
        /// </summary>
        private Curve HH_MorphCurveFromPointRings(Point3d[] A, Point3d[] B, double t)
        {
            if (A == null || B == null) return null;

            int n = A.Length;
            if (n < 4) return null;
            if (B.Length != n) return null;

            if (t < 0) t = 0;
            if (t > 1) t = 1;

            var pl = new Polyline(n + 1);
            double oneMinus = 1.0 - t;

            for (int i = 0; i < n; i++)
            {
                var a = A[i];
                var b = B[i];

                double x = a.X * oneMinus + b.X * t;
                double y = a.Y * oneMinus + b.Y * t;

                pl.Add(new Point3d(x, y, 0.0));
            }

            // Repeats the first point so the polyline is closed; this is why capacity is n + 1.
            pl.Add(pl[0]);
            return new PolylineCurve(pl);
        }

        /// <summary>
        /// Only B changes. It is reversed when its winding differs from A's, then cyclically
        /// shifted to the start that minimizes the sum of squared distances to A. Rings shorter
        /// than 8 or of unequal length are left as they are.
        /// </summary>
        private void HH_AlignPointRings(ref Point3d[] A, ref Point3d[] B)
        {
            int n = A.Length;
            if (n != B.Length || n < 8) return;

            double areaA = HH_SignedArea2D(A);
            double areaB = HH_SignedArea2D(B);
            // A sign mismatch means one ring runs clockwise and the other counterclockwise.
            // Reversing B in place fixes the direction, and the shift search then finds the new
            // best start.
            if ((areaA >= 0) != (areaB >= 0))
            {
                Array.Reverse(B);
                areaB = -areaB;
            }

            int bestShift = 0;
            double bestScore = double.MaxValue;

            // Tries every start, which for 96 points means at most 9216 distance terms. The inner
            // loop stops as soon as a partial sum can no longer beat the best, and ties keep the
            // smaller shift.
            for (int shift = 0; shift < n; shift++)
            {
                double score = 0.0;
                for (int i = 0; i < n; i++)
                {
                    var pa = A[i];
                    var pb = B[(i + shift) % n];
                    double dx = pa.X - pb.X;
                    double dy = pa.Y - pb.Y;
                    score += dx * dx + dy * dy;
                    if (score >= bestScore) break;
                }

                if (score < bestScore)
                {
                    bestScore = score;
                    bestShift = shift;
                }
            }

            if (bestShift != 0)
            {
                // Builds a new array instead of rotating in place, then replaces the caller's
                // reference through ref.
                var B2 = new Point3d[n];
                for (int i = 0; i < n; i++)
                    B2[i] = B[(i + bestShift) % n];
                B = B2;
            }
        }

        /// <summary>
        /// Shoelace formula over the closed ring, wrapping the last point to the first. It is
        /// positive for counterclockwise order in XY.
        /// </summary>
        private double HH_SignedArea2D(Point3d[] P)
        {
            int n = P.Length;
            double sum = 0.0;
            for (int i = 0; i < n; i++)
            {
                var p0 = P[i];
                var p1 = P[(i + 1) % n];
                sum += p0.X * p1.Y - p1.X * p0.Y;
            }
            return 0.5 * sum;
        }

        // ---------- Shape prep / ring ----------

        private Point3d[] HH_SampleClosedCurveXY(Curve c, int n)
        {
            if (c == null || !c.IsValid) return null;
            if (n < 8) n = 8;

            Curve work = c.DuplicateCurve();
            if (work == null) return null;

            try
            {
                if (!work.IsClosed)
                {
                    var ps = work.PointAtStart;
                    var pe = work.PointAtEnd;
                    // Ends closer than 1e-5 count as meant to touch and are closed in place. Wider
                    // gaps are bridged with a straight line below.
                    if (ps.DistanceToSquared(pe) < (1e-10))
                        work.MakeClosed(1e-6);
                }

                if (!work.IsClosed)
                {
                    Point3d s = work.PointAtStart;
                    var ln = new LineCurve(work.PointAtEnd, s);
                    var arr = Curve.JoinCurves(new Curve[] { work, ln }, 1e-6);
                    if (arr != null && arr.Length > 0 && arr[0] != null && arr[0].IsValid)
                    {
                        // The duplicate is replaced by the joined result; from here the finally
                        // block disposes the joined curve instead.
                        work.Dispose();
                        work = arr[0];
                        for (int k = 1; k < arr.Length; k++) if (arr[k] != null) arr[k].Dispose();
                        work.MakeClosed(1e-6);
                    }
                }

                if (!work.IsClosed) return null;

                double Len = work.GetLength();
                if (Len <= RhinoMath.ZeroTolerance) return null;

                var ptsXY = new Point3d[n];
                for (int i = 0; i < n; i++)
                {
                    // The i/n steps stop short of the full length, so the closing point, which
                    // equals the start, is not sampled twice.
                    double targetLen = (Len * i) / n;
                    double t;
                    if (!work.LengthParameter(targetLen, out t))
                        t = work.Domain.ParameterAt((double)i / n);

                    Point3d q = work.PointAt(t);
                    ptsXY[i] = new Point3d(q.X, q.Y, 0.0);
                }

                // Starting both rings at their rightmost point gives HH_AlignPointRings a
                // consistent first guess.
                int startIx = HH_FindStartIndexByMaxX(ptsXY);
                if (startIx != 0)
                {
                    var rot = new Point3d[n];
                    for (int i = 0; i < n; i++)
                        rot[i] = ptsXY[(i + startIx) % n];
                    ptsXY = rot;
                }

                return ptsXY;
            }
            finally
            {
                if (work != null) work.Dispose();
            }
        }

        /// <summary>
        /// Returns the first index of the largest X, so ties keep the earliest point. It expects at
        /// least one point.
        /// </summary>
        private int HH_FindStartIndexByMaxX(Point3d[] pts)
        {
            int n = pts.Length;
            int best = 0;
            double bestX = pts[0].X;
            for (int i = 1; i < n; i++)
            {
                double x = pts[i].X;
                if (x > bestX)
                {
                    bestX = x;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// On success the caller owns unitShape and must dispose it; on each failure the working
        /// copy is disposed and false is returned. For example, a 10 × 4 rectangle is centred to ±5
        /// by ±2, so r = 5 and the scale of 0.2 gives ±1 by ±0.4.
        /// </summary>
        private bool HH_PrepareShapeUnit(Curve shape, out Curve unitShape)
        {
            unitShape = null;
            if (shape == null || !shape.IsValid) return false;

            Curve c = shape.DuplicateCurve();
            if (c == null) return false;

            Plane pl;
            // A non-planar curve falls back to WorldXY, which makes the plane mapping an identity;
            // its bounding box must still be valid.
            if (!c.TryGetPlane(out pl))
            {
                var bb0 = c.GetBoundingBox(true);
                if (!bb0.IsValid) { c.Dispose(); return false; }
                pl = Plane.WorldXY;
            }

            if (!pl.IsValid) { c.Dispose(); return false; }

            // Moves the curve's own plane onto world XY, so a shape drawn on any plane lies flat
            // in XY.
            var toWorld = Transform.PlaneToPlane(pl, Plane.WorldXY);
            if (!c.Transform(toWorld)) { c.Dispose(); return false; }

            var bb = c.GetBoundingBox(true);
            if (!bb.IsValid) { c.Dispose(); return false; }

            var center = bb.Center;
            var toOrigin = Transform.Translation(-center.X, -center.Y, -center.Z);
            if (!c.Transform(toOrigin)) { c.Dispose(); return false; }

            var bb2 = c.GetBoundingBox(true);
            if (!bb2.IsValid) { c.Dispose(); return false; }

            // Uses the largest absolute bounding extent, so the shape fits inside a square of
            // half-size 1.
            double maxAbsX = Math.Max(Math.Abs(bb2.Min.X), Math.Abs(bb2.Max.X));
            double maxAbsY = Math.Max(Math.Abs(bb2.Min.Y), Math.Abs(bb2.Max.Y));
            double r = Math.Max(maxAbsX, maxAbsY);
            if (r <= RhinoMath.ZeroTolerance) { c.Dispose(); return false; }

            double s = 1.0 / r;
            var scale = Transform.Scale(Point3d.Origin, s);
            if (!c.Transform(scale)) { c.Dispose(); return false; }

            unitShape = c;
            return true;
        }

        // ---------- Image processing ----------

        private Bitmap HH_LoadBitmapScaled24bpp(string path, int maxw)
        {
            // Always returns a new 24bpp bitmap that the caller must dispose; the original file
            // bitmap is released by the using block.
            using (var original = new Bitmap(path))
            {
                int w0 = original.Width;
                int h0 = original.Height;

                if (maxw > 0 && w0 > maxw)
                {
                    double scale = (double)maxw / w0;
                    int newW = maxw;
                    // Keeps the aspect ratio. For example, 1600 × 1200 with maxw 800 gives a scale
                    // of 0.5 and a size of 800 × 600.
                    int newH = (int)Math.Round(h0 * scale);

                    var resized = new Bitmap(newW, newH, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(resized))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(original, 0, 0, newW, newH);
                    }
                    return resized;
                }
                else
                {
                    // The redraw happens even without resizing, so the pixel format is always
                    // 24bpp, which HH_Gray255 depends on.
                    var converted = new Bitmap(w0, h0, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(converted))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(original, 0, 0, w0, h0);
                    }
                    return converted;
                }
            }
        }

        /// <summary>
        /// Converts to 0-255 luminance with the weights 0.299, 0.587 and 0.114, rounding by +0.5.
        /// </summary>
        private void HH_Gray255(Bitmap bmp, out byte[,] G, out int w, out int h)
        {
            w = bmp.Width;
            h = bmp.Height;
            G = new byte[h, w];

            var rect = new Rectangle(0, 0, w, h);
            var data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

            try
            {
                // Rows can be padded past w × 3 bytes, so each row starts at y × stride rather
                // than y × w × 3.
                int stride = data.Stride;
                int bytes = stride * h;
                var buf = new byte[bytes];
                Marshal.Copy(data.Scan0, buf, 0, bytes);

                for (int y = 0; y < h; y++)
                {
                    int row = y * stride;
                    int j = 0;
                    for (int x = 0; x < w; x++)
                    {
                        // Format24bppRgb stores each pixel in memory as blue, green, red.
                        byte bb = buf[row + j + 0];
                        byte gg = buf[row + j + 1];
                        byte rr = buf[row + j + 2];

                        int Y = (int)(0.299 * rr + 0.587 * gg + 0.114 * bb + 0.5);
                        if (Y < 0) Y = 0; if (Y > 255) Y = 255;
                        G[y, x] = (byte)Y;
                        j += 3;
                    }
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }

        /// <summary>
        /// Box mean over a (2r+1)² window, built from a summed-area table, so each pixel costs the
        /// same whatever r is.
        /// </summary>
        private byte[,] HH_BlurBoxFast(byte[,] G, int r)
        {
            if (r <= 0) return G;

            int h = G.GetLength(0);
            int w = G.GetLength(1);

            // The table has one extra leading row and column of zeros; ii[y, x] holds the sum of G
            // over rows below y and columns below x.
            int[,] ii = new int[h + 1, w + 1];

            for (int y = 1; y <= h; y++)
            {
                int rowSum = 0;
                for (int x = 1; x <= w; x++)
                {
                    rowSum += G[y - 1, x - 1];
                    ii[y, x] = ii[y - 1, x] + rowSum;
                }
            }

            var outG = new byte[h, w];

            for (int y = 0; y < h; y++)
            {
                int y0 = Math.Max(0, y - r);
                int y1 = Math.Min(h - 1, y + r);
                int Y0 = y0, Y1 = y1 + 1;

                for (int x = 0; x < w; x++)
                {
                    int x0 = Math.Max(0, x - r);
                    int x1 = Math.Min(w - 1, x + r);
                    int X0 = x0, X1 = x1 + 1;

                    int sum = ii[Y1, X1] - ii[Y0, X1] - ii[Y1, X0] + ii[Y0, X0];
                    // Windows are clipped at the image border, and the sum is divided by the
                    // clipped area. For example, r = 1 at pixel (0, 0) averages a 2 × 2 block,
                    // area 4.
                    int area = (y1 - y0 + 1) * (x1 - x0 + 1);

                    int v = (int)((double)sum / area + 0.5);
                    if (v < 0) v = 0; if (v > 255) v = 255;
                    outG[y, x] = (byte)v;
                }
            }

            return outG;
        }

        /// <summary>
        /// Maps every gray value through a 256-entry table. Gamma above 1 darkens midtones, so 128
        /// with gamma 2 becomes 64, and darker pixels yield larger curves.
        /// </summary>
        private byte[,] HH_GammaLUT(byte[,] G, double gamma)
        {
            if (Math.Abs(gamma - 1.0) < 1e-9) return G;

            var lut = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                int v = (int)(Math.Pow(i / 255.0, gamma) * 255.0 + 0.5);
                if (v < 0) v = 0; if (v > 255) v = 255;
                lut[i] = (byte)v;
            }

            int h = G.GetLength(0);
            int w = G.GetLength(1);
            var outG = new byte[h, w];

            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    outG[y, x] = lut[G[y, x]];

            return outG;
        }

        /// <summary>
        /// Sobel gradient with the L1 magnitude |gx| + |gy|. Border pixels stay 0.
        /// </summary>
        private float[,] HH_SobelEdge01(byte[,] G, int w, int h)
        {
            var E = new float[h, w];
            // Starting the maximum at 1e-9 avoids dividing by zero, so a flat image gives an edge
            // map of all zeros.
            double mx = 1e-9;

            for (int y = 1; y < h - 1; y++)
            {
                for (int x = 1; x < w - 1; x++)
                {
                    int p00 = G[y - 1, x - 1];
                    int p01 = G[y - 1, x];
                    int p02 = G[y - 1, x + 1];
                    int p10 = G[y, x - 1];
                    int p12 = G[y, x + 1];
                    int p20 = G[y + 1, x - 1];
                    int p21 = G[y + 1, x];
                    int p22 = G[y + 1, x + 1];

                    int gx = (-p00 + p02) + (-2 * p10 + 2 * p12) + (-p20 + p22);
                    int gy = (-p00 - 2 * p01 - p02) + (p20 + 2 * p21 + p22);

                    double mag = Math.Abs(gx) + Math.Abs(gy);
                    if (mag > mx) mx = mag;

                    E[y, x] = (float)mag;
                }
            }

            float invMx = (float)(1.0 / mx);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    E[y, x] *= invMx;

            return E;
        }

        /// <summary>
        /// Clamps the position into the image, then interpolates bilinearly. For example, x = 10.5
        /// averages columns 10 and 11 equally.
        /// </summary>
        private double HH_SampleDark01(byte[,] G, int w, int h, double x, double y)
        {
            if (x < 0) x = 0; if (y < 0) y = 0;
            if (x > w - 1) x = w - 1; if (y > h - 1) y = h - 1;

            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            int x1 = x0 + 1; if (x1 >= w) x1 = w - 1;
            int y1 = y0 + 1; if (y1 >= h) y1 = h - 1;

            double tx = x - x0;
            double ty = y - y0;

            double g00 = G[y0, x0];
            double g10 = G[y0, x1];
            double g01 = G[y1, x0];
            double g11 = G[y1, x1];

            double g0 = g00 + (g10 - g00) * tx;
            double g1 = g01 + (g11 - g01) * tx;
            double gv = g0 * (1.0 - ty) + g1 * (ty);

            // Inverts brightness, so black gives 1 and white gives 0.
            double dark = (255.0 - gv) / 255.0;
            if (dark < 0) dark = 0; if (dark > 1) dark = 1;
            return dark;
        }

        /// <summary>
        /// Same clamping and bilinear scheme as HH_SampleDark01, applied to the edge map and
        /// clamped to 0-1.
        /// </summary>
        private double HH_SampleEdge01(float[,] E, int w, int h, double x, double y)
        {
            if (x < 0) x = 0; if (y < 0) y = 0;
            if (x > w - 1) x = w - 1; if (y > h - 1) y = h - 1;

            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            int x1 = x0 + 1; if (x1 >= w) x1 = w - 1;
            int y1 = y0 + 1; if (y1 >= h) y1 = h - 1;

            double tx = x - x0;
            double ty = y - y0;

            double e00 = E[y0, x0];
            double e10 = E[y0, x1];
            double e01 = E[y1, x0];
            double e11 = E[y1, x1];

            double e0 = e00 + (e10 - e00) * tx;
            double e1 = e01 + (e11 - e01) * tx;
            double v = e0 + (e1 - e0) * ty;

            if (v < 0) v = 0; if (v > 1) v = 1;
            return v;
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load(GetType());

        /// <summary>
        /// Grasshopper uses this fixed GUID to find the component in saved definitions, so changing
        /// it would stop existing files from loading it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4057952C-57DC-4AAA-BD36-92BA0AAE6671");
    }
}

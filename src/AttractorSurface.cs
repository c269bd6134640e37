/*
 * Builds a wavy NURBS surface over a rectangular base, with wave height set by distance to the
 * nearest attractor. SolveInstance reads the inputs and hands them to Run. Run reduces the base
 * input to a plane and X/Y intervals through TryGetLightBaseRectangle, then maps the attractors
 * into that plane's local coordinates. It samples a grid and measures each sample's XY distance to
 * the closest attractor. Those distances are normalised to 0..1 and smoothed, and Z is set from a
 * sine of them. The grid is fitted in WorldXY and moved onto the base plane; failures are thrown
 * and reported by SolveInstance.
 */
namespace CncPath
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using Grasshopper.Kernel;
    using Grasshopper.Kernel.Types;
    using Rhino;
    using Rhino.Geometry;

    /// <summary>
    /// Grasshopper component in the "CNC.Path" category, "Tools" subcategory; it keeps no state
    /// between solves.
    /// </summary>
    public class AttractorSurface : GH_Component
    {
        public AttractorSurface()
            : base("AttractorSurface", "ASurface", "Creates a lightweight attractor wave surface from a rectangle-like base.", "CNC.Path", "Tools")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddPointParameter("Attractors", "A", "Attractor points. Points can be world points or UV-like points between 0 and 1.", GH_ParamAccess.list);
            p.AddGenericParameter("BaseRect", "B", "Base rectangle. Also accepts planar surface, brep face, brep, or planar curve and converts it to a lightweight rectangle.", GH_ParamAccess.item);
            p.AddIntegerParameter("UCount", "U", "Surface point count in U direction. Clamped for speed.", GH_ParamAccess.item, 28);
            p.AddIntegerParameter("VCount", "V", "Surface point count in V direction. Clamped for speed.", GH_ParamAccess.item, 28);
            p.AddNumberParameter("Amplitude", "H", "Wave height amplitude.", GH_ParamAccess.item, 10.0);
            p.AddIntegerParameter("Periods", "P", "Wave periods.", GH_ParamAccess.item, 3);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddSurfaceParameter("Surface", "S", "Generated lightweight attractor surface.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Point3d> attractors = new List<Point3d>();
            object baseInput = null;
            int uCount = 28;
            int vCount = 28;
            double amplitude = 10.0;
            int periods = 3;

            // Attractors and BaseRect are required, so the solve ends with no output if either
            // cannot be read; the four numeric inputs keep their defaults when they are not read.
            if (!DA.GetDataList(0, attractors)) return;
            if (!DA.GetData(1, ref baseInput)) return;
            DA.GetData(2, ref uCount);
            DA.GetData(3, ref vCount);
            DA.GetData(4, ref amplitude);
            DA.GetData(5, ref periods);

            try
            {
                Surface srf = Run(attractors, baseInput, uCount, vCount, amplitude, periods);
                // A null or invalid surface leaves the output empty and adds no message; only
                // exceptions produce a visible error.
                if (srf != null && srf.IsValid)
                    DA.SetData(0, srf);
            }
            catch (Exception ex)
            {
                // Every failure thrown by Run ends here, including "Invalid BaseRect", "BaseRect
                // is too small" and "Surface failed".
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        private static Surface Run(List<Point3d> attractors, object baseInput, int uCount, int vCount, double amplitude, int periods)
        {
            // A missing document gives 0.001, and a document tolerance at or below
            // RhinoMath.ZeroTolerance is also replaced by 0.001.
            double tol = ModelTol();
            if (tol <= RhinoMath.ZeroTolerance) tol = 0.001;

            // Counts are clamped to 2..80, so the grid holds 4 to 6400 points. Periods has a floor
            // of 1 and no ceiling.
            uCount = ClampInt(uCount, 2, 80);
            vCount = ClampInt(vCount, 2, 80);
            if (periods < 1) periods = 1;

            Plane basePlane;
            Interval baseX;
            Interval baseY;

            if (!TryGetLightBaseRectangle(baseInput, tol, out basePlane, out baseX, out baseY))
                throw new Exception("Invalid BaseRect");

            if (!basePlane.IsValid) basePlane = Plane.WorldXY;

            // Sorting the interval ends lets a reversed rectangle work, so an X domain of 50..0
            // becomes xMin 0 and xMax 50.
            double xMin = Math.Min(baseX.T0, baseX.T1);
            double xMax = Math.Max(baseX.T0, baseX.T1);
            double yMin = Math.Min(baseY.T0, baseY.T1);
            double yMax = Math.Max(baseY.T0, baseY.T1);

            double width = xMax - xMin;
            double height = yMax - yMin;
            // Both sides must be larger than the model tolerance, or no surface is attempted.
            if (width <= tol || height <= tol)
                throw new Exception("BaseRect is too small");

            List<Point3d> localAttractors = BuildLocalAttractors(attractors, basePlane, xMin, xMax, yMin, yMax);
            // If no usable attractor remains, the rectangle centre stands in, so every sample gets
            // a finite distance.
            if (localAttractors.Count == 0)
                localAttractors.Add(new Point3d((xMin + xMax) * 0.5, (yMin + yMax) * 0.5, 0));

            List<Point3d> pts = new List<Point3d>(uCount * vCount);
            double rawMin = double.PositiveInfinity;
            double rawMax = double.NegativeInfinity;
            double[] raw = new double[uCount * vCount];
            int rawIndex = 0;

            // Points are stored with i (X) outer and j (Y) inner, so sample k = i * vCount + j.
            // The raw array shares that index, and CreateFromPoints receives the same order and
            // counts.
            for (int i = 0; i < uCount; i++)
            {
                // u runs from 0 to 1 inclusive; with uCount 5 it takes the values 0, 0.25, 0.5,
                // 0.75 and 1.
                double u = uCount == 1 ? 0.5 : i / (double)(uCount - 1);
                double x = xMin + width * u;

                for (int j = 0; j < vCount; j++)
                {
                    double v = vCount == 1 ? 0.5 : j / (double)(vCount - 1);
                    double y = yMin + height * v;
                    Point3d p = new Point3d(x, y, 0.0);

                    // Distance is measured in local XY only, because both the samples and the
                    // attractors have Z 0 here.
                    double d = MinDistanceXY(p, localAttractors);
                    raw[rawIndex] = d;
                    if (d < rawMin) rawMin = d;
                    if (d > rawMax) rawMax = d;

                    pts.Add(p);
                    rawIndex++;
                }
            }

            // When every sample has the same distance, this tiny range avoids dividing by zero;
            // every n becomes 0, and the surface is flat because sin(0) is 0.
            if (rawMax <= rawMin) rawMax = rawMin + 0.000000001;
            double rawRange = rawMax - rawMin;
            // n goes from 0 to 1, so the sine completes exactly `periods` full cycles between the
            // nearest and the farthest sample. Z is 0 at both extremes.
            double waveW = 2.0 * Math.PI * periods;

            for (int k = 0; k < pts.Count; k++)
            {
                // Worked example: with rawMin 2, rawMax 12 and raw 4.5, n is 0.25. Smooth gives
                // 0.15625, and with periods 3, sin(6π · 0.15625) ≈ 0.195, so Z ≈ 1.95 at amplitude
                // 10.
                double n = (raw[k] - rawMin) / rawRange;
                n = Smooth(n);
                Point3d p = pts[k];
                // Z is local height above the base plane; a negative amplitude flips the wave.
                p.Z = amplitude * Math.Sin(waveW * n);
                pts[k] = p;
            }

            // Degree is at most 3 and below the point count in each direction, so a 2-point
            // direction gets degree 1.
            int uDeg = Math.Min(3, uCount - 1);
            int vDeg = Math.Min(3, vCount - 1);
            if (uDeg < 1) uDeg = 1;
            if (vDeg < 1) vDeg = 1;

            NurbsSurface ns = null;
            try
            {
                ns = NurbsSurface.CreateFromPoints(pts, uCount, vCount, uDeg, vDeg);
            }
            catch
            {
                // An exception from the fit is treated like a null result, so both end in the same
                // "Surface failed" error below.
                ns = null;
            }

            if (ns == null || !ns.IsValid)
                throw new Exception("Surface failed");

            // The grid was built in WorldXY-local coordinates; this transform places it on the
            // base plane, matching the transform used to build the attractors and the intervals.
            Transform xform = Transform.PlaneToPlane(Plane.WorldXY, basePlane);
            ns.Transform(xform);
            return ns;
        }

        /// <summary>
        /// Turns the base input into a plane plus X/Y intervals measured in that plane. Type tests
        /// run in a fixed order: a Rectangle3d keeps its own plane and intervals. A curve uses its
        /// fitted plane if it is planar within tol, and WorldXY otherwise. Surfaces, faces and
        /// breps use a plane from TryGetSurfacePlane, while a box or any other geometry uses
        /// WorldXY. Every case except the rectangle measures its extents with
        /// GetLocalRectangleFromGeometry. Unrecognised input returns false.
        /// </summary>
        private static bool TryGetLightBaseRectangle(object raw, double tol, out Plane plane, out Interval xDomain, out Interval yDomain)
        {
            plane = Plane.WorldXY;
            xDomain = new Interval(0, 100);
            yDomain = new Interval(0, 100);

            object geo = Unwrap(raw);
            if (geo == null) return false;

            if (geo is Rectangle3d)
            {
                Rectangle3d rect = (Rectangle3d)geo;
                if (!rect.IsValid) return false;
                plane = rect.Plane;
                xDomain = rect.X;
                yDomain = rect.Y;
                return plane.IsValid;
            }

            Curve curve = geo as Curve;
            if (curve != null)
            {
                if (!curve.IsValid) return false;
                Plane p;
                if (!curve.TryGetPlane(out p, tol)) p = Plane.WorldXY;
                plane = p;
                return GetLocalRectangleFromGeometry(curve, plane, out xDomain, out yDomain);
            }

            Surface srf = geo as Surface;
            // BrepFace derives from Surface, so it is excluded here and handled in the next
            // branch. There its extents come from a Brep of that face rather than from the bare
            // surface.
            if (srf != null && !(srf is BrepFace))
            {
                Plane p;
                if (!TryGetSurfacePlane(srf, out p)) p = Plane.WorldXY;
                plane = p;
                return GetLocalRectangleFromGeometry(srf, plane, out xDomain, out yDomain);
            }

            BrepFace face = geo as BrepFace;
            if (face != null)
            {
                Plane p;
                if (!TryGetSurfacePlane(face, out p)) p = Plane.WorldXY;
                plane = p;
                Brep dup = face.DuplicateFace(false);
                if (dup == null) return false;
                return GetLocalRectangleFromGeometry(dup, plane, out xDomain, out yDomain);
            }

            Brep brep = geo as Brep;
            if (brep != null)
            {
                Plane p = Plane.WorldXY;
                // Only the first face sets the plane; the extents are still taken from the whole
                // brep.
                if (brep.Faces != null && brep.Faces.Count > 0)
                    TryGetSurfacePlane(brep.Faces[0], out p);
                plane = p;
                return GetLocalRectangleFromGeometry(brep, plane, out xDomain, out yDomain);
            }

            // Box is a struct and cannot be tested with `as`; Box.Unset is invalid and skips this
            // branch.
            Box box = geo is Box ? (Box)geo : Box.Unset;
            if (box.IsValid)
            {
                Brep b = box.ToBrep();
                if (b == null) return false;
                plane = Plane.WorldXY;
                return GetLocalRectangleFromGeometry(b, plane, out xDomain, out yDomain);
            }

            GeometryBase gb = geo as GeometryBase;
            if (gb != null)
            {
                plane = Plane.WorldXY;
                return GetLocalRectangleFromGeometry(gb, plane, out xDomain, out yDomain);
            }

            return false;
        }

        /// <summary>
        /// Duplicates the geometry so the caller's object is not moved, and maps `plane` onto
        /// WorldXY. Its accurate bounding box then gives the X and Y extents in plane coordinates.
        /// The Z extent is ignored. Zero width or height returns false, as for a straight line
        /// lying in the plane.
        /// </summary>
        private static bool GetLocalRectangleFromGeometry(GeometryBase geometry, Plane plane, out Interval xDomain, out Interval yDomain)
        {
            xDomain = Interval.Unset;
            yDomain = Interval.Unset;

            if (geometry == null || !geometry.IsValid) return false;

            GeometryBase local = geometry.Duplicate();
            if (local == null) return false;

            Transform toWorldXY = Transform.PlaneToPlane(plane, Plane.WorldXY);
            local.Transform(toWorldXY);

            BoundingBox bb = local.GetBoundingBox(true);
            if (!bb.IsValid) return false;

            double w = bb.Max.X - bb.Min.X;
            double h = bb.Max.Y - bb.Min.Y;
            if (w <= 0 || h <= 0) return false;

            xDomain = new Interval(bb.Min.X, bb.Max.X);
            yDomain = new Interval(bb.Min.Y, bb.Max.Y);
            return true;
        }

        /// <summary>
        /// Uses the surface's own plane if it is planar. Otherwise it uses the frame at the middle
        /// of the UV domain. It returns false, leaving WorldXY, when neither gives a valid plane.
        /// </summary>
        private static bool TryGetSurfacePlane(Surface surface, out Plane plane)
        {
            plane = Plane.WorldXY;
            if (surface == null) return false;

            Plane p;
            if (surface.TryGetPlane(out p))
            {
                plane = p;
                return plane.IsValid;
            }

            Interval du = surface.Domain(0);
            Interval dv = surface.Domain(1);
            double u = (du.T0 + du.T1) * 0.5;
            double v = (dv.T0 + dv.T1) * 0.5;

            Plane frame;
            if (surface.FrameAt(u, v, out frame))
            {
                plane = frame;
                return plane.IsValid;
            }

            return false;
        }

        /// <summary>
        /// Same logic for a BrepFace; calls that pass a face, including brep.Faces[0], resolve to
        /// this overload.
        /// </summary>
        private static bool TryGetSurfacePlane(BrepFace face, out Plane plane)
        {
            plane = Plane.WorldXY;
            if (face == null) return false;

            Plane p;
            if (face.TryGetPlane(out p))
            {
                plane = p;
                return plane.IsValid;
            }

            Interval du = face.Domain(0);
            Interval dv = face.Domain(1);
            double u = (du.T0 + du.T1) * 0.5;
            double v = (dv.T0 + dv.T1) * 0.5;

            Plane frame;
            if (face.FrameAt(u, v, out frame))
            {
                plane = frame;
                return plane.IsValid;
            }

            return false;
        }

        /// <summary>
        /// UV handling is all-or-nothing: only when every point passes LooksLikeUV are points
        /// scaled into the rectangle, otherwise all are treated as world points. For example, UV
        /// (0.25, 0.5) on x 0..100 and y 0..40 gives (25, 20).
        /// </summary>
        private static List<Point3d> BuildLocalAttractors(List<Point3d> attractors, Plane plane, double x0, double x1, double y0, double y1)
        {
            List<Point3d> outPts = new List<Point3d>();
            if (attractors == null || attractors.Count == 0) return outPts;

            if (LooksLikeUV(attractors))
            {
                double w = x1 - x0;
                double h = y1 - y0;

                for (int i = 0; i < attractors.Count; i++)
                {
                    Point3d p = attractors[i];
                    // Points up to 0.001 outside 0..1 pass LooksLikeUV, and clamping pins them to
                    // the edge, so 1.0005 becomes 1.
                    double u = Clamp01(p.X);
                    double v = Clamp01(p.Y);
                    outPts.Add(new Point3d(x0 + w * u, y0 + h * v, 0));
                }

                return outPts;
            }

            Transform toLocal = Transform.PlaneToPlane(plane, Plane.WorldXY);

            for (int i = 0; i < attractors.Count; i++)
            {
                Point3d p = attractors[i];
                // Invalid world points are dropped, and Z is zeroed after the transform, which
                // projects each attractor straight onto the base plane.
                if (!p.IsValid) continue;
                p.Transform(toLocal);
                p.Z = 0;
                outPts.Add(p);
            }

            return outPts;
        }

        /// <summary>
        /// True only if every point is valid, has |Z| ≤ 1e-6 and has X and Y within -0.001..1.001.
        /// World points lying in the unit square of the XY plane are therefore also read as UV.
        /// </summary>
        private static bool LooksLikeUV(List<Point3d> points)
        {
            if (points == null || points.Count == 0) return false;

            for (int i = 0; i < points.Count; i++)
            {
                Point3d p = points[i];
                if (!p.IsValid) return false;
                if (Math.Abs(p.Z) > 0.000001) return false;
                if (p.X < -0.001 || p.X > 1.001) return false;
                if (p.Y < -0.001 || p.Y > 1.001) return false;
            }

            return true;
        }

        /// <summary>
        /// Plain 2D Euclidean distance ignoring Z; an empty list would return positive infinity,
        /// which Run avoids by always supplying at least one attractor.
        /// </summary>
        private static double MinDistanceXY(Point3d p, List<Point3d> attractors)
        {
            double best = double.PositiveInfinity;

            for (int i = 0; i < attractors.Count; i++)
            {
                Point3d a = attractors[i];
                double dx = p.X - a.X;
                double dy = p.Y - a.Y;
                double d = Math.Sqrt(dx * dx + dy * dy);
                if (d < best) best = d;
            }

            return best;
        }

        /// <summary>
        /// Peels an object wrapper, then asks any Goo for its script variable so the type tests see
        /// Rhino types. If that call throws or returns null, the Goo itself is returned and falls
        /// through the type tests.
        /// </summary>
        private static object Unwrap(object x)
        {
            if (x == null) return null;

            GH_ObjectWrapper wrapper = x as GH_ObjectWrapper;
            if (wrapper != null) x = wrapper.Value;

            IGH_Goo goo = x as IGH_Goo;
            if (goo != null)
            {
                try
                {
                    object v = goo.ScriptVariable();
                    if (v != null) return v;
                }
                catch
                {
                }
            }

            return x;
        }

        private static int ClampInt(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        private static double Clamp01(double t)
        {
            if (t < 0) return 0;
            if (t > 1) return 1;
            return t;
        }

        /// <summary>
        /// Smoothstep 3t² − 2t³: it maps 0, 0.5 and 1 to themselves and has zero slope at both
        /// ends, so the wave phase eases near the nearest and farthest samples.
        /// </summary>
        private static double Smooth(double t)
        {
            t = Clamp01(t);
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>
        /// Falls back to 0.001 when no Rhino document is active.
        /// </summary>
        private static double ModelTol()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null) return doc.ModelAbsoluteTolerance;
            return 0.001;
        }

        protected override Bitmap Icon
        {
            get { return IconLoader.Load(GetType()); }
        }

        public override Guid ComponentGuid
        {
            // Grasshopper identifies the component by this fixed GUID in saved definitions, so it
            // must stay unchanged.
            get { return new Guid("3C40A52B-8B05-4A7F-B0C3-5A4370A6EF01"); }
        }
    }
}

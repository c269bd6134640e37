/*
 * Places copies of one planar shape curve at evenly or biased spaced points along straight lines,
 * each copy lying in the plane of a related surface, and outputs the copies with their placement
 * planes. SolveInstance reads the inputs and hands them to Solve. Solve normalizes the shape once
 * into a centered, counterclockwise curve on WorldXY, turns every surface input into a plane and
 * bounding box, and then for each line builds an in-plane frame and maps the shape onto it at each
 * parameter. Inputs may arrive wrapped, as goo, or as document object ids, so every lookup goes
 * through Unwrap.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CncPath
{
    public class Tenon : GH_Component
    {
        /// <summary>
        /// Registers the component under the "CNC.Path" tab, "Tools" panel.
        /// </summary>
        public Tenon() : base("Tenon", "Tn", "Places a shape curve on line positions using the plane of related surfaces.", "CNC.Path", "Tools") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Surfaces", "S", "Surface, Brep, or BrepFace references used for placement planes.", GH_ParamAccess.list);
            p.AddGenericParameter("Lines", "L", "Line or linear curve references used as placement paths.", GH_ParamAccess.list);
            p.AddCurveParameter("Shape", "C", "Base shape curve to place on the lines.", GH_ParamAccess.item);
            p.AddIntegerParameter("Count", "N", "Number of shapes on each line.", GH_ParamAccess.item, 1);
            // Read by BuildParamsOnLine, where the value (clamped to 0..1) becomes a spread factor
            // of twice the bias.
            p.AddNumberParameter("CenterBias", "B", "Distribution bias. 0 collapses toward center, 0.5 normal, 1 expands to full line.", GH_ParamAccess.item, 0.5);
            p.AddNumberParameter("Shift", "H", "Shift distance along local Y direction.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("PlacedShape", "P", "Placed shape curves.", GH_ParamAccess.list);
            p.AddPlaneParameter("PlanesUsed", "F", "Planes used for placing the shapes.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<object> surfaces = new List<object>();
            List<object> lines = new List<object>();
            Curve shape = null;
            int count = 1;
            double centerBias = 0.5;
            double shift = 0.0;

            // Surfaces, lines and shape are required; a missing one stops the solve with no
            // output, while Count, CenterBias and Shift keep their defaults when absent.
            if (!DA.GetDataList(0, surfaces)) return;
            if (!DA.GetDataList(1, lines)) return;
            if (!DA.GetData(2, ref shape)) return;
            DA.GetData(3, ref count);
            DA.GetData(4, ref centerBias);
            DA.GetData(5, ref shift);

            List<Curve> placedShapes;
            List<Plane> planesUsed;

            Solve(surfaces, lines, shape, count, centerBias, shift, out placedShapes, out planesUsed);

            DA.SetDataList(0, placedShapes);
            DA.SetDataList(1, planesUsed);
        }

        private static void Solve(
            List<object> surfaces,
            List<object> lines,
            Curve shape,
            int count,
            double centerBias,
            double shift,
            out List<Curve> placedShapes,
            out List<Plane> planesUsed)
        {
            placedShapes = new List<Curve>();
            planesUsed = new List<Plane>();

            // ModelTol falls back to 0.01 without a document; a document tolerance at or below
            // zero tolerance is replaced by 1e-3 so the tiny-vector and linearity checks still
            // have a usable threshold.
            double tol = ModelTol();
            if (tol <= RhinoMath.ZeroTolerance) tol = 1e-3;

            if (surfaces == null || surfaces.Count == 0) return;
            if (lines == null || lines.Count == 0) return;

            Curve baseShape = BuildBaseShape(shape, tol);
            if (baseShape == null || !baseShape.IsValid) return;

            // A count below one still places a single shape at the line midpoint.
            int total = count;
            if (total < 1) total = 1;

            double bias = Clamp01(centerBias);

            List<Plane> surfacePlanes = new List<Plane>();
            List<BoundingBox> surfaceBoxes = new List<BoundingBox>();

            // Surfaces that yield no plane are dropped, so surfacePlanes and surfaceBoxes stay
            // index-aligned with each other but can be shorter than the input list.
            for (int i = 0; i < surfaces.Count; i++)
            {
                object rawSurf = Unwrap(surfaces[i]);

                Plane p;
                BoundingBox bb;
                if (TryGetPlaneAndBB(rawSurf, tol, out p, out bb))
                {
                    surfacePlanes.Add(p);
                    surfaceBoxes.Add(bb);
                }
            }

            if (surfacePlanes.Count == 0) return;

            // When the line count equals the number of usable planes, line i uses plane i;
            // otherwise each line takes the plane whose bounding box lies nearest its midpoint.
            bool strictOrder = (lines.Count == surfacePlanes.Count);

            for (int li = 0; li < lines.Count; li++)
            {
                Curve lineCurve = GetCurveFromObj(lines[li]);
                if (lineCurve == null || !lineCurve.IsValid) continue;

                Line baseLine;
                if (!TryGetLineFromCurve(lineCurve, tol, out baseLine)) continue;
                if (baseLine.Length <= tol) continue;

                Plane refPlane;
                if (strictOrder)
                {
                    refPlane = surfacePlanes[li];
                }
                else
                {
                    int bestIdx = FindNearestBBIndex(baseLine.PointAt(0.5), surfaceBoxes);
                    refPlane = surfacePlanes[bestIdx];
                }

                Vector3d x = baseLine.Direction;
                if (!x.IsValid || x.IsTiny(tol)) continue;
                x.Unitize();

                Vector3d z = refPlane.Normal;
                if (!z.IsValid || z.IsTiny(tol)) z = Vector3d.ZAxis;
                z.Unitize();

                // Projects the line direction into the plane by removing its normal component,
                // e.g. x = (0.707, 0, 0.707) with z = (0, 0, 1) gives (0.707, 0, 0), unitized to
                // (1, 0, 0).
                Vector3d xDir = x - (x * z) * z;
                // A line perpendicular to the plane projects to nothing, so the plane's own X axis
                // and then world-axis cross products are tried as the in-plane direction.
                if (xDir.IsTiny(tol))
                {
                    xDir = refPlane.XAxis;
                    if (xDir.IsTiny(tol))
                        xDir = Vector3d.CrossProduct(z, Vector3d.XAxis);
                    if (xDir.IsTiny(tol))
                        xDir = Vector3d.CrossProduct(z, Vector3d.YAxis);
                }
                if (xDir.IsTiny(tol)) continue;
                xDir.Unitize();

                // z cross xDir is the in-plane perpendicular that serves as the local Y axis for
                // both the shift and the placement plane.
                Vector3d yShiftBase = Vector3d.CrossProduct(z, xDir);
                if (yShiftBase.IsTiny(tol)) yShiftBase = refPlane.YAxis;
                if (yShiftBase.IsTiny(tol))
                    yShiftBase = Vector3d.CrossProduct(z, xDir);
                if (yShiftBase.IsTiny(tol)) continue;
                yShiftBase.Unitize();

                // Keeps xDir, yShiftBase and z right-handed, so the placement plane's normal
                // matches the surface normal rather than its opposite.
                if (Vector3d.Multiply(Vector3d.CrossProduct(xDir, yShiftBase), z) < 0.0)
                    yShiftBase = -yShiftBase;

                double[] ts = BuildParamsOnLine(total, bias);

                for (int ti = 0; ti < ts.Length; ti++)
                {
                    double t = ts[ti];
                    // Shift moves every copy sideways within the surface plane, perpendicular to
                    // the line; a negative shift moves it to the other side.
                    Point3d origin = baseLine.PointAt(t) + (yShiftBase * shift);

                    Plane placePlane = new Plane(origin, xDir, yShiftBase);
                    if (!placePlane.IsValid) continue;

                    // The base shape already sits centered on WorldXY, so mapping WorldXY onto the
                    // placement plane puts the shape's center at the origin with its local X along
                    // the line.
                    Transform xform = Transform.PlaneToPlane(Plane.WorldXY, placePlane);

                    // Each placement transforms its own duplicate, leaving baseShape untouched for
                    // the next parameter and the next line.
                    Curve placed = baseShape.DuplicateCurve();
                    if (placed == null) continue;

                    placed.Transform(xform);
                    if (!placed.IsValid) continue;

                    placedShapes.Add(placed);
                    planesUsed.Add(placePlane);
                }
            }
        }

        /// <summary>
        /// Any failure reading the active document is swallowed, and the fixed 0.01 is returned
        /// instead.
        /// </summary>
        private static double ModelTol()
        {
            try
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                if (doc != null) return doc.ModelAbsoluteTolerance;
            }
            catch { }
            return 0.01;
        }

        /// <summary>
        /// Strips a GH_ObjectWrapper, converts goo to its script value, strips a wrapper again in
        /// case the script value was one, and finally swaps a Guid or Guid string for a copy of
        /// that document object's geometry.
        /// </summary>
        private static object Unwrap(object value)
        {
            if (value == null) return null;

            if (value is GH_ObjectWrapper wrapped)
                value = wrapped.Value;

            if (value is IGH_Goo goo)
            {
                try
                {
                    object sv = goo.ScriptVariable();
                    if (sv != null) value = sv;
                }
                catch { }
            }

            if (value is GH_ObjectWrapper wrappedAgain)
                value = wrappedAgain.Value;

            object resolved = ResolveGuidToGeometry(value);
            if (resolved != null) return resolved;

            return value;
        }

        /// <summary>
        /// Returns null for anything that is not a Guid or a parsable Guid string, or when no
        /// active document or matching object exists, so Unwrap then keeps the original value.
        /// </summary>
        private static object ResolveGuidToGeometry(object value)
        {
            if (value == null) return null;

            Guid id;
            if (value is Guid g)
            {
                id = g;
            }
            else if (value is string s)
            {
                if (!Guid.TryParse(s, out id)) return null;
            }
            else
            {
                return null;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return null;

            RhinoObject ro = doc.Objects.FindId(id);
            if (ro == null) return null;

            GeometryBase gb = ro.Geometry;
            if (gb == null) return null;

            // The geometry is duplicated so later transforms never move the object stored in the
            // document.
            return gb.Duplicate();
        }

        private static Curve GetCurveFromObj(object value)
        {
            if (value == null) return null;

            object raw = Unwrap(value);
            if (raw == null) return null;

            // The goo checks use the original value, not the unwrapped one, so GH_Curve and
            // GH_Line inputs are read directly before falling back to the unwrapped raw object.
            GH_Curve goo = value as GH_Curve;
            if (goo != null && goo.Value != null && goo.Value.IsValid)
            {
                return goo.Value.DuplicateCurve();
            }

            GH_Line line = value as GH_Line;
            if (line != null)
            {
                Line l = line.Value;
                if (l.IsValid) return new LineCurve(l);
            }

            if (raw is Line rl) return new LineCurve(rl);

            LineCurve lc = raw as LineCurve;
            if (lc != null && lc.IsValid) return lc.DuplicateCurve();

            Curve c = raw as Curve;
            if (c != null && c.IsValid) return c.DuplicateCurve();

            return null;
        }

        /// <summary>
        /// A LineCurve gives its line directly; any other curve counts only when linear within tol,
        /// and then its endpoints define the line, so a linear polyline becomes one segment from
        /// start to end.
        /// </summary>
        private static bool TryGetLineFromCurve(Curve curve, double tol, out Line line)
        {
            line = Line.Unset;
            if (curve == null || !curve.IsValid) return false;

            LineCurve lcurve = curve as LineCurve;
            if (lcurve != null)
            {
                line = lcurve.Line;
                return line.IsValid && line.Length > tol;
            }

            if (!curve.IsLinear(tol))
                return false;

            line = new Line(curve.PointAtStart, curve.PointAtEnd);
            return line.IsValid && line.Length > tol;
        }

        /// <summary>
        /// Brings the shape from its own plane onto WorldXY, moves its bounding-box center to the
        /// origin and orients closed curves counterclockwise, so every copy placed later has the
        /// same center and winding; a non-planar shape is left in world position apart from
        /// centering.
        /// </summary>
        private static Curve BuildBaseShape(object shapeInput, double tol)
        {
            Curve source = GetCurveFromObj(shapeInput);
            if (source == null || !source.IsValid) return null;

            Curve shape = source.DuplicateCurve();
            if (shape == null || !shape.IsValid) return null;

            Plane shapePlane;
            if (!TryGetCurvePlaneRobust(shape, tol, out shapePlane))
                shapePlane = Plane.WorldXY;

            Transform toWorld = Transform.PlaneToPlane(shapePlane, Plane.WorldXY);
            shape.Transform(toWorld);

            BoundingBox bb = shape.GetBoundingBox(true);
            if (!bb.IsValid) return null;

            Point3d c = bb.Center;
            Transform toLocalCenter = Transform.Translation(-c.X, -c.Y, -c.Z);
            shape.Transform(toLocalCenter);

            if (shape.IsClosed && shape.ClosedCurveOrientation(Plane.WorldXY) == CurveOrientation.Clockwise)
                shape.Reverse();

            return shape;
        }

        /// <summary>
        /// Tries the exact planarity test first, then a least-squares plane through sample points,
        /// accepted only when the RMS deviation is at most ten times tol.
        /// </summary>
        private static bool TryGetCurvePlaneRobust(Curve curve, double tol, out Plane plane)
        {
            plane = Plane.Unset;
            if (curve == null || !curve.IsValid) return false;

            Plane p;
            if (curve.TryGetPlane(out p, tol))
            {
                plane = p;
                return true;
            }

            int samples = 64;
            // DivideByCount with ends included returns 65 parameters for an open curve and 64 for
            // a closed one; fewer than four points are treated as too few for a fit.
            double[] ts = curve.DivideByCount(samples, true);
            if (ts == null || ts.Length < 4) return false;

            List<Point3d> pts = new List<Point3d>(ts.Length);
            for (int i = 0; i < ts.Length; i++)
                pts.Add(curve.PointAt(ts[i]));

            Plane best;
            double rms;
            PlaneFitResult result = Plane.FitPlaneToPoints(pts, out best, out rms);
            if (result == PlaneFitResult.Success && rms <= tol * 10.0)
            {
                plane = best;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks Surface, then BrepFace, then Brep using only its first face, then Extrusion
        /// converted to a Brep; the box is filled even when no plane is found, but the caller
        /// discards both on a false result.
        /// </summary>
        private static bool TryGetPlaneAndBB(object geometry, double tol, out Plane plane, out BoundingBox box)
        {
            plane = Plane.Unset;
            box = BoundingBox.Empty;

            object raw = Unwrap(geometry);
            if (raw == null) return false;

            Surface srf = raw as Surface;
            if (srf != null && srf.IsValid)
            {
                box = srf.GetBoundingBox(true);
                return TryPlaneFromSurface(srf, tol, out plane);
            }

            BrepFace face = raw as BrepFace;
            if (face != null && face.IsValid)
            {
                box = face.GetBoundingBox(true);
                return TryPlaneFromSurface(face, tol, out plane);
            }

            Brep brep = raw as Brep;
            if (brep != null && brep.IsValid && brep.Faces.Count > 0)
            {
                box = brep.GetBoundingBox(true);
                return TryPlaneFromSurface(brep.Faces[0], tol, out plane);
            }

            Extrusion ext = raw as Extrusion;
            if (ext != null)
            {
                Brep converted = null;
                try { converted = ext.ToBrep(); } catch { converted = null; }

                if (converted != null && converted.IsValid && converted.Faces.Count > 0)
                {
                    box = converted.GetBoundingBox(true);
                    return TryPlaneFromSurface(converted.Faces[0], tol, out plane);
                }
            }

            return false;
        }

        /// <summary>
        /// A planar surface gives its exact plane; otherwise the frame at the middle of the u and v
        /// domains stands in as the plane, so curved surfaces still yield a result.
        /// </summary>
        private static bool TryPlaneFromSurface(Surface surface, double tol, out Plane plane)
        {
            plane = Plane.Unset;
            if (surface == null || !surface.IsValid) return false;

            Plane p;
            if (surface.TryGetPlane(out p, tol))
            {
                plane = p;
                return true;
            }

            Interval u = surface.Domain(0);
            Interval v = surface.Domain(1);
            double um = 0.5 * (u.T0 + u.T1);
            double vm = 0.5 * (v.T0 + v.T1);

            Plane frame;
            if (surface.FrameAt(um, vm, out frame))
            {
                plane = frame;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses squared distance to the closest box point, so a point inside a box scores zero;
        /// ties keep the earlier index, and with no valid box index 0 is returned.
        /// </summary>
        private static int FindNearestBBIndex(Point3d point, List<BoundingBox> boxes)
        {
            int best = 0;
            double bestDist = double.PositiveInfinity;

            for (int i = 0; i < boxes.Count; i++)
            {
                BoundingBox bb = boxes[i];
                if (!bb.IsValid) continue;

                Point3d cp = bb.ClosestPoint(point);
                double d = point.DistanceToSquared(cp);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// Maps the bias to a spread factor scale = 2·bias in both branches: up to one, positions
        /// are squeezed linearly toward 0.5; above one, a power curve with exponent 1/scale pushes
        /// interior positions toward the ends.
        /// </summary>
        private static double[] BuildParamsOnLine(int count, double centerBias)
        {
            // A single shape always goes to the middle of the line regardless of bias.
            if (count <= 1) return new double[] { 0.5 };

            double b = Clamp01(centerBias);

            double scale;
            if (b < 0.5)
            {
                // With count 3 and bias 0.25, scale is 0.5 and positions are 0.25, 0.5, 0.75; with
                // bias 0 every position collapses to 0.5.
                scale = b / 0.5; // less than 1 => tighter
            }
            else
            {
                double t = (b - 0.5) / 0.5;
                // With count 5 and bias 1, scale is 2 and f = 0.25 maps to 0.5 − 0.5·√0.5 ≈ 0.146,
                // while the ends stay at 0 and 1.
                scale = 1.0 + t * 1.0; // up to 2 => pushed toward the ends
            }

            if (scale < 0.0) scale = 0.0;

            double[] ts = new double[count];
            double den = (count - 1);

            for (int i = 0; i < count; i++)
            {
                double f = i / den; // 0..1
                double v = scale <= 1.0 ? 0.5 + (f - 0.5) * scale : 0.5 + 0.5 * Math.Sign(f - 0.5) * Math.Pow(Math.Abs(2.0 * f - 1.0), 1.0 / scale);

                // Both formulas already stay within 0..1 for f in 0..1, so the clamps only guard
                // against rounding.
                if (v < 0.0) v = 0.0;
                if (v > 1.0) v = 1.0;

                ts[i] = v;
            }

            return ts;
        }

        /// <summary>
        /// Used for the bias before it reaches both Solve and BuildParamsOnLine, so out-of-range
        /// input becomes the nearest limit.
        /// </summary>
        private static double Clamp01(double x)
        {
            if (x < 0.0) return 0.0;
            if (x > 1.0) return 1.0;
            return x;
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load(GetType());
        /// <summary>
        /// Grasshopper uses this id to match saved definitions to the component, so it must stay
        /// constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9961556F-2E3E-4D84-8E35-21EE7C8F22A9");
    }
}

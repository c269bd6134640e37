/*
 * Builds extruded Breps in a Grasshopper component from a list of loosely typed inputs.
 * SolveInstance reads the four inputs and hands them to Solve, which takes tolerances from the
 * active Rhino document, flattens each input item through CollectItems and Unwrap, and sends each
 * flattened item to ProcessItem. Curves go to ExtrudeCurveFast, while surfaces, extrusions and
 * Breps are split into faces and each face goes to OffsetFaceFast. Most RhinoCommon calls sit in
 * try/catch, so a failing item simply yields no Brep, and each Brep that is built passes through
 * CleanBrep. All helpers are static and share no state between solves.
 */
#nullable disable

using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace CncPath
{
    public class ExtrudeNormal : GH_Component
    {
        public ExtrudeNormal()
          : base("ExtrudeNormal", "ENormal",
              "Fast clean normal extrusion for closed planar curves, surfaces and Brep faces.",
              "CNC.Path", "Tools")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // List access lets one solve receive every item at once. Entries may be nested lists,
            // wrappers, ids or document objects, and CollectItems flattens them later.
            p.AddGenericParameter("Geometry", "G", "Curve, Surface, BrepFace, Brep, Extrusion, RhinoObject, Guid, list or wrapper.", GH_ParamAccess.list);
            p.AddNumberParameter("Distance", "D", "Extrusion distance.", GH_ParamAccess.item, 10.0);
            p.AddBooleanParameter("Flip", "F", "Flip extrusion direction.", GH_ParamAccess.item, false);
            // When true, the finished shape is shifted back by half its height, so the input ends
            // up at mid-depth instead of on one face.
            p.AddBooleanParameter("BothSides", "B", "Center the extrusion around the input.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBrepParameter("ExtrusionBreps", "E", "Clean extrusion Breps.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var input = new List<object>();
            double distance = 10.0;
            bool flip = false;
            bool bothSides = false;

            // Without geometry the solve stops and the output stays empty. The other three inputs
            // keep their local defaults when unset, because their GetData results are not checked.
            if (!DA.GetDataList(0, input)) return;
            DA.GetData(1, ref distance);
            DA.GetData(2, ref flip);
            DA.GetData(3, ref bothSides);

            var output = Solve(input, distance, flip, bothSides);
            DA.SetDataList(0, output);
        }

        private static List<Brep> Solve(
            List<object> input,
            double distance,
            bool flip,
            bool bothSides)
        {
            var result = new List<Brep>();
            if (input == null || input.Count == 0) return result;
            // A distance of zero or near zero would give no thickness, so the result is an empty
            // list.
            if (Math.Abs(distance) <= RhinoMath.ZeroTolerance) return result;

            double tol = 0.001;
            double angleTol = RhinoMath.ToRadians(1.0);

            // Tolerances come from the open document's model settings. When no document is active,
            // the defaults of 0.001 and one degree stay in force.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                tol = doc.ModelAbsoluteTolerance;
                angleTol = doc.ModelAngleToleranceRadians;
            }

            // A zero or negative model tolerance is replaced by 0.001, so the offset, capping and
            // merge calls never receive a zero tolerance.
            if (tol <= RhinoMath.ZeroTolerance)
                tol = 0.001;

            for (int i = 0; i < input.Count; i++)
            {
                // Each top-level input is flattened separately. The output order follows the input
                // order first and then the order produced by flattening.
                var flat = new List<object>();
                CollectItems(input[i], flat, 0);

                for (int j = 0; j < flat.Count; j++)
                    ProcessItem(flat[j], distance, flip, bothSides, tol, angleTol, result);
            }

            return result;
        }

        private static void ProcessItem(
            object value,
            double distance,
            bool flip,
            bool bothSides,
            double tol,
            double angleTol,
            List<Brep> result)
        {
            // Dispatches on the runtime type, testing in the order shown, and the first matching
            // branch wins. Values that match none of the branches add nothing to the result.
            if (value == null || result == null) return;

            if (value is Curve curve)
            {
                var brep = ExtrudeCurveFast(curve, distance, flip, bothSides, tol, angleTol);
                if (brep != null && brep.IsValid)
                    result.Add(brep);

                return;
            }

            if (value is Surface surface)
            {
                Brep brep = null;

                try
                {
                    // Converting the surface to a Brep lets its faces take the same per-face path
                    // that Breps use.
                    brep = surface.ToBrep();
                }
                catch
                {
                    brep = null;
                }

                ProcessBrepFaces(brep, distance, flip, bothSides, tol, angleTol, result);
                return;
            }

            if (value is BrepFace face)
            {
                // A single face skips the splitting step and goes straight to offsetting.
                var brep = OffsetFaceFast(face, distance, flip, bothSides, tol, angleTol);

                if (brep != null && brep.IsValid)
                    result.Add(brep);

                return;
            }

            if (value is Extrusion extrusion)
            {
                Brep brep = null;

                try
                {
                    brep = ((Surface)extrusion).ToBrep();
                }
                catch
                {
                    brep = null;
                }

                ProcessBrepFaces(brep, distance, flip, bothSides, tol, angleTol, result);
                return;
            }

            if (value is Brep solidOrSurfaceBrep)
            {
                ProcessBrepFaces(solidOrSurfaceBrep, distance, flip, bothSides, tol, angleTol, result);
                return;
            }
        }

        /// <summary>
        /// Extrudes one curve. It finds the curve's plane, falling back to WorldXY, and flattens
        /// the curve onto it. For closed curves it first tries a capped Extrusion and then a capped
        /// surface extrusion. Otherwise, or when both of those fail, it extrudes the original curve
        /// along the plane normal into an open surface. For example, a closed circle with distance
        /// 10 and flip set gives height -10.
        /// </summary>
        private static Brep ExtrudeCurveFast(
            Curve curve,
            double distance,
            bool flip,
            bool bothSides,
            double tol,
            double angleTol)
        {
            if (curve == null || !curve.IsValid) return null;

            Plane plane;

            if (!TryGetCurvePlane(curve, tol, out plane))
                plane = Plane.WorldXY;

            if (!plane.IsValid)
                plane = Plane.WorldXY;

            double height = flip ? -distance : distance;

            Curve projected = null;

            try
            {
                // Projecting removes small out-of-plane deviations before the profile is extruded.
                // If projection throws or gives an invalid curve, a copy of the original curve is
                // used instead.
                projected = Curve.ProjectToPlane(curve, plane);
            }
            catch
            {
                projected = null;
            }

            if (projected == null || !projected.IsValid)
            {
                try
                {
                    projected = curve.DuplicateCurve();
                }
                catch
                {
                    projected = null;
                }
            }

            if (projected == null || !projected.IsValid)
                return null;

            // A capped solid is only tried for curves that were closed on input. MakeClosed can
            // rejoin endpoints that projection moved apart by up to tol.
            if (curve.IsClosed)
            {
                if (!projected.IsClosed)
                {
                    try
                    {
                        projected.MakeClosed(tol);
                    }
                    catch
                    {
                    }
                }

                if (projected.IsClosed)
                {
                    Extrusion extrusion = null;

                    try
                    {
                        // The third argument asks for end caps, so a successful result is a closed
                        // extrusion.
                        extrusion = Extrusion.Create(projected, height, true);
                    }
                    catch
                    {
                        extrusion = null;
                    }

                    if (extrusion != null)
                    {
                        Brep brep = null;

                        try
                        {
                            brep = extrusion.ToBrep();
                        }
                        catch
                        {
                            brep = null;
                        }

                        if (brep != null && brep.IsValid)
                        {
                            if (bothSides)
                            {
                                Vector3d d = plane.Normal;
                                if (d.IsTiny(RhinoMath.ZeroTolerance)) d = Vector3d.ZAxis;
                                d.Unitize();
                                // Example: with height 10 the Brep moves by -5 along the unit
                                // plane normal.
                                brep.Transform(Transform.Translation(d * (-0.5 * height)));
                            }

                            CleanBrep(brep, tol, angleTol);
                            return brep;
                        }
                    }

                    // This second attempt for closed profiles builds the side surface directly and
                    // caps it. If it also fails, control falls through to the open-surface path
                    // below.
                    var fallback = ExtrudeClosedCurveBySurface(projected, plane, height, bothSides, tol, angleTol);
                    if (fallback != null && fallback.IsValid)
                        return fallback;
                }
            }

            // This is the open-surface path. It uses the original curve rather than the projected
            // one, and its direction is the plane normal, or the Z axis when the normal is tiny.
            Vector3d dir = plane.Normal;

            if (dir.IsTiny(RhinoMath.ZeroTolerance))
                dir = Vector3d.ZAxis;

            dir.Unitize();

            if (flip)
                dir = -dir;

            // Flip is applied by negating the direction, which matches using the signed height.
            // Example: distance 10 with flip set gives a move of -10 times the unit normal.
            Vector3d move = dir * distance;

            Surface surf = null;

            try
            {
                // No caps are added on this path, so the result is a single-face Brep, not a
                // closed solid.
                surf = Surface.CreateExtrusion(curve, move);
            }
            catch
            {
                surf = null;
            }

            if (surf == null) return null;

            Brep b = null;

            try
            {
                b = Brep.CreateFromSurface(surf);
            }
            catch
            {
                b = null;
            }

            if (b == null) return null;

            if (bothSides)
                b.Transform(Transform.Translation(move * -0.5));

            CleanBrep(b, tol, angleTol);
            return b;
        }

        /// <summary>
        /// Builds the side surface of a closed planar profile along plane.Normal times height,
        /// optionally centres it, and then caps its planar openings. It returns null when the
        /// profile is not closed or when the surface or Brep cannot be made.
        /// </summary>
        private static Brep ExtrudeClosedCurveBySurface(
            Curve curve,
            Plane plane,
            double height,
            bool bothSides,
            double tol,
            double angleTol)
        {
            if (curve == null || !curve.IsValid || !curve.IsClosed)
                return null;

            Vector3d dir = plane.Normal;

            if (dir.IsTiny(RhinoMath.ZeroTolerance))
                dir = Vector3d.ZAxis;

            dir.Unitize();

            Vector3d move = dir * height;
            Surface surface = null;

            try
            {
                surface = Surface.CreateExtrusion(curve, move);
            }
            catch
            {
                surface = null;
            }

            if (surface == null) return null;

            Brep brep = null;

            try
            {
                brep = Brep.CreateFromSurface(surface);
            }
            catch
            {
                brep = null;
            }

            if (brep == null) return null;

            if (bothSides)
                brep.Transform(Transform.Translation(move * -0.5));

            try
            {
                // CapPlanarHoles returns a new Brep. If it fails or is invalid, the uncapped side
                // surface is kept, so the caller can receive an open shell.
                var capped = brep.CapPlanarHoles(tol);

                if (capped != null && capped.IsValid)
                    brep = capped;
            }
            catch
            {
            }

            CleanBrep(brep, tol, angleTol);
            return brep;
        }

        /// <summary>
        /// Each face is extruded on its own. A Brep with six faces can therefore yield up to six
        /// separate Breps rather than one thickened solid, and faces that fail are skipped.
        /// </summary>
        private static void ProcessBrepFaces(
            Brep brep,
            double distance,
            bool flip,
            bool bothSides,
            double tol,
            double angleTol,
            List<Brep> result)
        {
            if (brep == null || !brep.IsValid) return;
            if (brep.Faces == null || brep.Faces.Count == 0) return;

            for (int i = 0; i < brep.Faces.Count; i++)
            {
                var face = brep.Faces[i];
                if (face == null) continue;

                var b = OffsetFaceFast(face, distance, flip, bothSides, tol, angleTol);

                if (b != null && b.IsValid)
                    result.Add(b);
            }
        }

        private static Brep OffsetFaceFast(
            BrepFace face,
            double distance,
            bool flip,
            bool bothSides,
            double tol,
            double angleTol)
        {
            if (face == null) return null;

            double segmentHeight = flip ? -distance : distance;

            // Example: distance 10 with BothSides gives 5, and the offset call below then offsets
            // 5 to each side, for a total thickness of 10.
            if (bothSides)
                segmentHeight *= 0.5;

            Brep brep = null;

            try
            {
                // The arguments are the face, the offset distance, the tolerance, whether to
                // offset both sides, and whether to build a solid.
                brep = Brep.CreateFromOffsetFace(face, segmentHeight, tol, bothSides, true);
            }
            catch
            {
                brep = null;
            }

            // Fallback used when the offset fails. It extrudes only the face's outer boundary
            // along the normal at the centre of its parameter domain, so inner loops such as holes
            // are not carried into this shape.
            if (brep == null || !brep.IsValid)
            {
                Brep duplicate = null;

                try
                {
                    duplicate = face.DuplicateFace(false);
                }
                catch
                {
                    duplicate = null;
                }

                if (duplicate == null || !duplicate.IsValid)
                    return null;

                Vector3d normal = FaceNormalMid(face);

                if (normal.IsTiny(RhinoMath.ZeroTolerance))
                    normal = Vector3d.ZAxis;

                normal.Unitize();

                if (flip)
                    normal = -normal;

                // Here the full distance is used, and BothSides is handled by the half-move
                // translation below. For example, distance 10 is moved back by 5.
                Vector3d move = normal * distance;
                Curve outer = GetOuterLoop(face);

                if (outer == null || !outer.IsValid)
                    return null;

                Surface surface = null;

                try
                {
                    surface = Surface.CreateExtrusion(outer, move);
                }
                catch
                {
                    surface = null;
                }

                if (surface == null) return null;

                try
                {
                    brep = Brep.CreateFromSurface(surface);
                }
                catch
                {
                    brep = null;
                }

                if (brep == null) return null;

                if (bothSides)
                    brep.Transform(Transform.Translation(move * -0.5));

                try
                {
                    var capped = brep.CapPlanarHoles(tol);

                    if (capped != null && capped.IsValid)
                        brep = capped;
                }
                catch
                {
                }
            }

            CleanBrep(brep, tol, angleTol);
            return brep;
        }

        /// <summary>
        /// Returns the first loop marked Outer that converts to a valid 3D curve. It returns null
        /// when the face has no such loop.
        /// </summary>
        private static Curve GetOuterLoop(BrepFace face)
        {
            if (face == null || face.Loops == null) return null;

            for (int i = 0; i < face.Loops.Count; i++)
            {
                var loop = face.Loops[i];

                if (loop != null && loop.LoopType == BrepLoopType.Outer)
                {
                    Curve crv = null;

                    try
                    {
                        crv = loop.To3dCurve();
                    }
                    catch
                    {
                        crv = null;
                    }

                    if (crv != null && crv.IsValid)
                        return crv;
                }
            }

            return null;
        }

        /// <summary>
        /// Tries three ways to find the plane, in order: TryGetPlane with the model tolerance,
        /// TryGetPlane with its default tolerance, and a least-squares fit through 16 sampled
        /// points. On false, callers substitute WorldXY.
        /// </summary>
        private static bool TryGetCurvePlane(Curve curve, double tol, out Plane plane)
        {
            plane = Plane.WorldXY;

            if (curve == null || !curve.IsValid)
                return false;

            try
            {
                if (curve.TryGetPlane(out plane, tol))
                {
                    if (plane.IsValid)
                        return true;
                }
            }
            catch
            {
            }

            try
            {
                if (curve.TryGetPlane(out plane))
                {
                    if (plane.IsValid)
                        return true;
                }
            }
            catch
            {
            }

            var pts = SampleCurvePoints(curve, 16);
            // At least three points are needed to define a plane. Sampling skips invalid or
            // failing points, so the list can be shorter than requested.
            if (pts.Count < 3) return false;

            try
            {
                Plane fit;

                if (Plane.FitPlaneToPoints(pts, out fit) == PlaneFitResult.Success)
                {
                    if (fit.IsValid)
                    {
                        plane = fit;
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Samples evenly in parameter space, not by arc length, and includes both domain ends.
        /// Example: a count of 16 evaluates the curve at fractions 0, 1/15, 2/15 and so on up to 1.
        /// Counts below 4 are raised to 4, and on a closed curve the first and last points
        /// coincide.
        /// </summary>
        private static List<Point3d> SampleCurvePoints(Curve curve, int count)
        {
            var pts = new List<Point3d>();
            if (curve == null || !curve.IsValid) return pts;
            if (count < 4) count = 4;

            Interval d = curve.Domain;

            for (int i = 0; i < count; i++)
            {
                double t = d.ParameterAt(i / (double)(count - 1));

                try
                {
                    Point3d p = curve.PointAt(t);
                    if (p.IsValid) pts.Add(p);
                }
                catch
                {
                }
            }

            return pts;
        }

        private static Vector3d FaceNormalMid(BrepFace face)
        {
            // Vector3d.Unset signals that no usable normal was found, both here and at the end.
            if (face == null) return Vector3d.Unset;

            try
            {
                Interval u = face.Domain(0);
                Interval v = face.Domain(1);
                // The normal is taken at the midpoint of the underlying surface's u and v domains.
                // On a trimmed face this point can lie outside the trimmed region.
                double uu = (u.T0 + u.T1) * 0.5;
                double vv = (v.T0 + v.T1) * 0.5;

                Vector3d n = face.NormalAt(uu, vv);

                if (!n.IsTiny(RhinoMath.ZeroTolerance))
                {
                    n.Unitize();
                    return n;
                }
            }
            catch
            {
            }

            return Vector3d.Unset;
        }

        /// <summary>
        /// Tidies the Brep in place in this order: split faces at kinks, merge coplanar faces,
        /// orient solids outward, then compact. Each step runs in its own try/catch, so one failure
        /// does not stop the rest.
        /// </summary>
        private static void CleanBrep(Brep brep, double tol, double angleTol)
        {
            if (brep == null) return;

            try
            {
                brep.Faces.SplitKinkyFaces(angleTol, true);
            }
            catch
            {
            }

            try
            {
                brep.MergeCoplanarFaces(tol, angleTol);
            }
            catch
            {
            }

            try
            {
                // Only closed solids have an orientation. Flipping an inward solid makes its face
                // normals point outward.
                if (brep.IsSolid && brep.SolidOrientation == BrepSolidOrientation.Inward)
                    brep.Flip();
            }
            catch
            {
            }

            try
            {
                // Compact drops unused components that can be left behind by the splitting and
                // merging above.
                brep.Compact();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recursively flattens one input value into geometry objects. Nesting deeper than 32
        /// levels is ignored, which also stops self-referencing collections from recursing without
        /// end.
        /// </summary>
        private static void CollectItems(object value, List<object> result, int depth)
        {
            if (value == null || result == null) return;
            if (depth > 32) return;

            object v = Unwrap(value);
            if (v == null) return;

            // A document object contributes its geometry, and only when that geometry is not null.
            if (v is RhinoObject ro)
            {
                if (ro.Geometry != null)
                    result.Add(ro.Geometry);

                return;
            }

            Guid id = Guid.Empty;

            if (v is Guid g)
                id = g;

            // A Guid is looked up among the active document's objects. Unknown ids add nothing,
            // and so do ids given when no document is open.
            if (id != Guid.Empty && RhinoDoc.ActiveDoc != null)
            {
                RhinoObject obj = RhinoDoc.ActiveDoc.Objects.FindId(id);

                if (obj != null && obj.Geometry != null)
                    result.Add(obj.Geometry);

                return;
            }

            if (v is Curve || v is Surface || v is Brep || v is BrepFace || v is Extrusion)
            {
                result.Add(v);
                return;
            }

            if (v is GeometryBase geom)
            {
                result.Add(geom);
                return;
            }

            // Reached only when Unwrap left a goo unconverted. Casts are tried in the order Curve,
            // Surface, Brep, Extrusion and then any GeometryBase, and the first success wins.
            if (v is IGH_Goo goo)
            {
                Curve crv;
                if (goo.CastTo(out crv) && crv != null)
                {
                    result.Add(crv);
                    return;
                }

                Surface srf;
                if (goo.CastTo(out srf) && srf != null)
                {
                    result.Add(srf);
                    return;
                }

                Brep b;
                if (goo.CastTo(out b) && b != null)
                {
                    result.Add(b);
                    return;
                }

                Extrusion ex;
                if (goo.CastTo(out ex) && ex != null)
                {
                    result.Add(ex);
                    return;
                }

                GeometryBase gb;
                if (goo.CastTo(out gb) && gb != null)
                {
                    result.Add(gb);
                    return;
                }
            }

            // Strings are excluded because a string is itself an enumerable of characters. Any
            // other collection is walked item by item, one level deeper each time.
            if (v is IEnumerable e && !(v is string))
            {
                foreach (var item in e)
                    CollectItems(item, result, depth + 1);
            }
        }

        /// <summary>
        /// Peels one GH_ObjectWrapper and then asks a goo for its script value. This usually turns
        /// Grasshopper wrappers into the RhinoCommon objects that CollectItems tests for.
        /// </summary>
        private static object Unwrap(object value)
        {
            if (value == null) return null;

            var wrapper = value as GH_ObjectWrapper;
            if (wrapper != null)
                value = wrapper.Value;

            var goo = value as IGH_Goo;

            if (goo != null)
            {
                try
                {
                    object v = goo.ScriptVariable();
                    // When the goo returns itself or null, the goo is kept so that the CastTo
                    // attempts in CollectItems can still handle it.
                    if (v != null && !ReferenceEquals(v, value))
                        return v;
                }
                catch
                {
                }
            }

            return value;
        }

        protected override Bitmap Icon => IconLoader.Load(GetType());

        /// <summary>
        /// Grasshopper identifies this component by this id in saved definitions, so changing it
        /// breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C906A7E7-A856-42DF-8A17-2EED780472C5");
    }
}

/*
 * A Grasshopper component that turns each target into a brep, splits every face of it along the
 * cutter curves projected onto that face, and outputs all resulting pieces in one flat list.
 * SolveInstance reads the inputs and normalizes the direction, Solve copies the valid cutters once
 * and walks the targets, TrimTarget handles one brep face by face, and ProjectCuttersToFace builds
 * the splitting curves. Unwrap and ToBrep turn loosely typed inputs into breps, and DocTol
 * supplies the one tolerance shared by projection, length filtering and splitting. Most exceptions
 * are caught, so the unsplit geometry is kept or the item is skipped.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace CncPath
{
    public class ProjectTrim : GH_Component
    {
        public ProjectTrim()
            : base("ProjectTrim", "PTrim", "Projects cutter curves onto breps or surfaces and returns all split pieces together.", "CNC.Path", "Tools")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Generic access lets breps, faces, surfaces, extrusions and wrapped values arrive
            // together; Unwrap and ToBrep sort them out per item.
            p.AddGenericParameter("Targets", "T", "Target surfaces or breps to trim.", GH_ParamAccess.list);
            p.AddCurveParameter("Cutters", "C", "Planar or spatial cutter curves to project onto targets.", GH_ParamAccess.list);
            // The default of negative Z drops curves drawn above a part straight down onto it.
            p.AddVectorParameter("Direction", "D", "Projection direction. If zero, World Z negative is used.", GH_ParamAccess.item, -Vector3d.ZAxis);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBrepParameter("Trimmed", "B", "All split pieces from projected trim curves.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<object> targets = new();
            List<Curve> cutters = new();
            Vector3d direction = -Vector3d.ZAxis;

            // If either list cannot be read, the method returns before setting any output.
            if (!DA.GetDataList(0, targets)) return;
            if (!DA.GetDataList(1, cutters)) return;
            // The return value is ignored, so a failed read leaves the negative Z default in
            // place.
            DA.GetData(2, ref direction);

            // A zero vector cannot be unitized, so it is replaced first; after Unitize only the
            // direction matters, not the length.
            if (direction.IsTiny()) direction = -Vector3d.ZAxis;
            direction.Unitize();

            List<Brep> result = Solve(targets, cutters, direction);
            DA.SetDataList(0, result);
        }

        /// <summary>
        /// Example: a target split into three pieces plus a single-face target that no cutter
        /// reaches give four breps, because untouched faces are still returned by TrimTarget.
        /// </summary>
        private static List<Brep> Solve(List<object> targets, List<Curve> cutters, Vector3d direction)
        {
            List<Brep> results = new();
            if (targets == null || targets.Count == 0) return results;
            if (cutters == null || cutters.Count == 0) return results;

            double tol = DocTol();
            List<Curve> usableCutters = new();

            for (int i = 0; i < cutters.Count; i++)
            {
                Curve cutter = cutters[i];
                if (cutter == null || !cutter.IsValid) continue;

                // Valid cutters are duplicated once and reused for every target, so the input
                // curves are never modified.
                Curve dup = cutter.DuplicateCurve();
                if (dup != null && dup.IsValid) usableCutters.Add(dup);
            }

            if (usableCutters.Count == 0) return results;

            for (int t = 0; t < targets.Count; t++)
            {
                object raw = Unwrap(targets[t]);
                Brep source = ToBrep(raw);
                if (source == null || !source.IsValid) continue;

                List<Brep> splitPieces = TrimTarget(source, usableCutters, direction, tol);
                // The list is empty when no face of the target could be duplicated; the whole
                // converted source is then output so the target is not lost.
                if (splitPieces.Count > 0)
                {
                    results.AddRange(splitPieces);
                }
                else
                {
                    results.Add(source);
                }
            }

            return results;
        }

        /// <summary>
        /// Each face is split separately and the results are never rejoined, so a six-face box with
        /// a cutter over only its top yields five whole faces plus the top's pieces.
        /// </summary>
        private static List<Brep> TrimTarget(Brep target, List<Curve> cutters, Vector3d direction, double tol)
        {
            List<Brep> pieces = new();
            if (target == null || !target.IsValid) return pieces;
            if (target.Faces == null || target.Faces.Count == 0) return pieces;

            for (int i = 0; i < target.Faces.Count; i++)
            {
                BrepFace face = target.Faces[i];
                if (face == null) continue;

                Brep faceBrep = null;
                try
                {
                    // Passing false skips copying the face's meshes; only the face geometry is
                    // needed for splitting.
                    faceBrep = face.DuplicateFace(false);
                }
                catch
                {
                    faceBrep = null;
                }

                if (faceBrep == null || !faceBrep.IsValid) continue;

                List<Curve> projected = ProjectCuttersToFace(faceBrep, cutters, direction, tol);
                if (projected.Count == 0)
                {
                    pieces.Add(faceBrep);
                    continue;
                }

                Brep[] parts = null;
                try
                {
                    parts = faceBrep.Split(projected, tol);
                }
                catch
                {
                    parts = null;
                }

                // A null or empty split result, including one caused by an exception, keeps the
                // face whole.
                if (parts == null || parts.Length == 0)
                {
                    pieces.Add(faceBrep);
                    continue;
                }

                for (int p = 0; p < parts.Length; p++)
                {
                    Brep part = parts[p];
                    // Invalid parts are dropped, so the output may not cover the entire face.
                    if (part != null && part.IsValid) pieces.Add(part);
                }
            }

            return pieces;
        }

        /// <summary>
        /// Each cutter is projected along the direction and, if nothing comes back, along the
        /// reverse. Example: a cutter at z=10 over a face at z=0 with direction +Z gives no curves
        /// the first time and succeeds with -Z.
        /// </summary>
        private static List<Curve> ProjectCuttersToFace(Brep faceBrep, List<Curve> cutters, Vector3d direction, double tol)
        {
            List<Curve> output = new();

            for (int i = 0; i < cutters.Count; i++)
            {
                Curve cutter = cutters[i];
                if (cutter == null || !cutter.IsValid) continue;

                Curve[] projected = null;

                try
                {
                    projected = Curve.ProjectToBrep(cutter, faceBrep, direction, tol);
                }
                catch
                {
                    projected = null;
                }

                if (projected == null || projected.Length == 0)
                {
                    try
                    {
                        projected = Curve.ProjectToBrep(cutter, faceBrep, -direction, tol);
                    }
                    catch
                    {
                        projected = null;
                    }
                }

                if (projected == null) continue;

                for (int p = 0; p < projected.Length; p++)
                {
                    Curve curve = projected[p];
                    if (curve == null || !curve.IsValid) continue;

                    try
                    {
                        // Pieces no longer than ten times the tolerance are discarded; with the
                        // 0.001 fallback anything 0.01 long or shorter is too small to split by.
                        if (curve.GetLength() <= tol * 10.0) continue;
                    }
                    catch
                    {
                        continue;
                    }

                    output.Add(curve);
                }
            }

            return output;
        }

        /// <summary>
        /// BrepFace is tested before Surface because a BrepFace is itself a Surface, and
        /// DuplicateFace keeps its trims. A Brep input is duplicated so the caller's geometry is
        /// never split in place.
        /// </summary>
        private static Brep ToBrep(object geometry)
        {
            if (geometry == null) return null;

            Brep brep = geometry as Brep;
            if (brep != null) return brep.DuplicateBrep();

            BrepFace face = geometry as BrepFace;
            if (face != null)
            {
                try { return face.DuplicateFace(false); }
                catch { return null; }
            }

            Surface surface = geometry as Surface;
            if (surface != null)
            {
                try { return surface.ToBrep(); }
                catch { return null; }
            }

            Extrusion extrusion = geometry as Extrusion;
            if (extrusion != null)
            {
                try { return extrusion.ToBrep(); }
                catch { return null; }
            }

            GeometryBase gb = geometry as GeometryBase;
            if (gb != null)
            {
                try
                {
                    // Any other geometry gets a generic conversion; a null result makes Solve skip
                    // the target.
                    Brep converted = Brep.TryConvertBrep(gb);
                    if (converted != null) return converted;
                }
                catch
                {
                    // Keep returning null below.
                }
            }

            return null;
        }

        private static object Unwrap(object value)
        {
            if (value == null) return null;

            // Generic inputs may arrive wrapped; the wrapper is opened, then a goo value is asked
            // for its plain script value, such as the Brep inside a GH_Brep.
            GH_ObjectWrapper wrapper = value as GH_ObjectWrapper;
            if (wrapper != null) value = wrapper.Value;

            IGH_Goo goo = value as IGH_Goo;
            if (goo != null)
            {
                try
                {
                    object sv = goo.ScriptVariable();
                    if (sv != null) return sv;
                }
                catch
                {
                    // Fall back to value below.
                }
            }

            return value;
        }

        /// <summary>
        /// The tolerance comes from the active Rhino document; with no document, or on an
        /// exception, 0.001 is used.
        /// </summary>
        private static double DocTol()
        {
            try
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                if (doc != null) return doc.ModelAbsoluteTolerance;
            }
            catch
            {
            }

            return 0.001;
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load(GetType());

        /// <summary>
        /// This Guid identifies the component in saved definitions, so changing it breaks existing
        /// files that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("529D4991-C588-407A-BDA7-B1FCD7B5A113");
    }
}

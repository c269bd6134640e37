/*
 * Maps input geometry onto a target surface as if the geometry sat in a flat box laid over that
 * surface. SolveInstance reads the inputs and passes them to Solve, which takes these steps in
 * order: it flattens nested and wrapped inputs, resolves the target to one surface plus an
 * orientation flag, and converts each item to RhinoCommon geometry. It then picks a source plane,
 * measures the items' U/V/height extents in that plane as a SourceBox, and morphs each item
 * through SurfaceBoxMorph. Each item first gets a structure-preserving morph, then a plain morph,
 * then point-sampling fallbacks for curves and meshes. Anything that cannot be converted or mapped
 * is returned in its original flattened form on the failed output.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace CncPath
{
    /// <summary>
    /// SurfaceMap
    /// 输入几何先投影到一个自动生成的平面盒子上，再由 SpaceMorph 做整体形变。
    /// 支持 Curve, Brep, Mesh, Surface, Extrusion, Point 及其混合列表。
    /// </summary>
    public class SurfaceMap : GH_Component
    {
        public SurfaceMap()
            : base("SurfaceMap", "SMap",
                "Maps input geometry onto a target surface using an automatic source plane and lightweight surface morph.",
                "CNC.Path", "Tools")
        { }

        // ================= 输入 =================
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            // List access lets Grasshopper pass the whole branch at once; items may still be
            // nested enumerables or object wrappers, which FlattenInput expands later.
            p.AddGenericParameter("Geometry", "G", "Input geometry to map onto the target surface. Supports Curve, Brep, Mesh, Surface, Extrusion, Point, and mixed geometry lists.", GH_ParamAccess.list);
            // Resolved by ToTargetSurface; a Brep or Extrusion with several faces contributes only
            // its largest face.
            p.AddGenericParameter("TargetSurface", "S", "Target surface used for mapping. Supports Surface, BrepFace, Brep, or Extrusion.", GH_ParamAccess.item);
            p.AddBooleanParameter("SwapUV", "U", "Swap the U and V mapping directions on the target surface.", GH_ParamAccess.item, false);
            // Combined by XOR with the face's own reversed orientation in Solve, so a reversed
            // face with FlipNormal set ends up using the unflipped surface normal.
            p.AddBooleanParameter("FlipNormal", "F", "Flip the target surface normal direction used for height offset.", GH_ParamAccess.item, false);
        }

        // ================= 输出 =================
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddGenericParameter("MappedGeometry", "M", "Geometry mapped onto the target surface.", GH_ParamAccess.list);
            // Holds the flattened input items as they were received, not converted copies, so
            // rejected inputs can be traced back.
            p.AddGenericParameter("FailedGeometry", "X", "Input geometry that could not be converted or mapped.", GH_ParamAccess.list);
        }

        // ================= 主逻辑 =================
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<object> inputGeometry = new List<object>();
            object targetSurfaceObject = null;
            bool swapUv = false;
            bool flipNormal = false;

            // Only the geometry list is required; if it cannot be read, no outputs are set. A
            // missing target leaves targetSurfaceObject null, and Solve then reports every item as
            // failed.
            if (!DA.GetDataList(0, inputGeometry)) return;
            DA.GetData(1, ref targetSurfaceObject);
            DA.GetData(2, ref swapUv);
            DA.GetData(3, ref flipNormal);

            List<GeometryBase> mapped;
            List<object> failed;
            Solve(inputGeometry, targetSurfaceObject, swapUv, flipNormal, out mapped, out failed);

            DA.SetDataList(0, mapped);
            DA.SetDataList(1, failed);
        }

        /// <summary>
        /// Both out lists are created before any early return, so every exit hands back non-null
        /// (possibly empty) lists for SetDataList.
        /// </summary>
        private static void Solve(List<object> inputGeometry, object targetSurfaceObject, bool swapUv, bool flipNormal, out List<GeometryBase> mapped, out List<object> failed)
        {
            mapped = new List<GeometryBase>();
            failed = new List<object>();
            // Document absolute tolerance, or 0.01 when no usable document exists; every size
            // threshold below scales from this value.
            double tol = DocTol();

            List<object> flatInput = new List<object>();
            if (inputGeometry != null)
            {
                for (int i = 0; i < inputGeometry.Count; i++)
                {
                    FlattenInput(inputGeometry[i], flatInput);
                }
            }
            // Empty input gives two empty outputs, even when the target is also missing or
            // invalid.
            if (flatInput.Count == 0) return;

            TargetSurfaceInfo target = ToTargetSurface(targetSurfaceObject);
            // With no usable target, no conversion is attempted and every flattened item goes
            // straight to the failed list.
            if (target == null || target.Surface == null || !target.Surface.IsValid)
            {
                for (int i = 0; i < flatInput.Count; i++) failed.Add(flatInput[i]);
                return;
            }

            // sourceGeometry and sourceOriginals are kept index-aligned, so a mapping failure at
            // index i can report the matching original item.
            List<GeometryBase> sourceGeometry = new List<GeometryBase>();
            List<object> sourceOriginals = new List<object>();
            for (int i = 0; i < flatInput.Count; i++)
            {
                GeometryBase g = ToGeometry(flatInput[i]);
                if (g != null && g.IsValid)
                {
                    sourceGeometry.Add(g);
                    sourceOriginals.Add(flatInput[i]);
                }
                else
                {
                    failed.Add(flatInput[i]);
                }
            }
            if (sourceGeometry.Count == 0) return;

            // One plane and one box are computed for all items together, so the items keep their
            // positions relative to each other on the surface instead of each being stretched over
            // it separately.
            Plane sourcePlane = DetectSourcePlane(sourceGeometry, tol);
            SourceBox box = BuildSourceBox(sourceGeometry, sourcePlane, tol);
            // The box is invalid only when no sample points could be collected; in that case all
            // converted items fail.
            if (box == null || !box.Valid)
            {
                for (int i = 0; i < sourceOriginals.Count; i++) failed.Add(sourceOriginals[i]);
                return;
            }

            Interval su = target.Surface.Domain(0);
            Interval sv = target.Surface.Domain(1);
            // Example: a face with OrientationIsReversed true and FlipNormal false gives true, so
            // the morph flips the surface normal to match the face's outward side.
            bool effectiveFlipNormal = flipNormal ^ target.Reversed;

            // Both morphs share every setting except PreserveStructure: true for the first attempt
            // and false for the retry.
            SurfaceBoxMorph fastMorph = new SurfaceBoxMorph(target.Surface, su, sv, box, swapUv, effectiveFlipNormal, tol, true);
            SurfaceBoxMorph safeMorph = new SurfaceBoxMorph(target.Surface, su, sv, box, swapUv, effectiveFlipNormal, tol, false);

            for (int i = 0; i < sourceGeometry.Count; i++)
            {
                GeometryBase result = MapGeometry(sourceGeometry[i], fastMorph, safeMorph, tol);
                // Any non-null result is added to the mapped output, whether or not IsValid holds;
                // only a null result counts as a failure.
                if (result != null && result.IsValid)
                {
                    mapped.Add(result);
                }
                else if (result != null)
                {
                    mapped.Add(result);
                }
                else
                {
                    failed.Add(sourceOriginals[i]);
                }
            }
        }

        /// <summary>
        /// Points skip duplication and SpaceMorph and go straight through MorphPoint. Other
        /// geometry first tries the structure-preserving morph, then the non-preserving one. Curves
        /// and meshes then get vertex/sample fallbacks. A Brep or Surface that fails both morphs
        /// yields null.
        /// </summary>
        private static GeometryBase MapGeometry(GeometryBase source, SurfaceBoxMorph fastMorph, SurfaceBoxMorph safeMorph, double tolerance)
        {
            if (source == null) return null;

            Rhino.Geometry.Point pt = source as Rhino.Geometry.Point;
            if (pt != null) return new Rhino.Geometry.Point(fastMorph.MorphPoint(pt.Location));

            // The morph works in place, so a copy keeps the caller's converted geometry unchanged.
            GeometryBase dup = source.Duplicate();
            if (dup == null) return null;

            bool ok = false;
            try { ok = fastMorph.Morph(dup); }
            catch { ok = false; }

            if (ok && dup != null) return dup;

            // A new copy is taken from source because the first copy may have been partly changed
            // by the failed morph.
            GeometryBase dup2 = source.Duplicate();
            if (dup2 != null)
            {
                try { ok = safeMorph.Morph(dup2); }
                catch { ok = false; }
                if (ok && dup2 != null) return dup2;
            }

            Curve curve = source as Curve;
            if (curve != null)
            {
                // The fallbacks use fastMorph only for MorphPoint, whose result does not depend on
                // PreserveStructure.
                Curve projectedCurve = MapCurveFallback(curve, fastMorph, tolerance);
                if (projectedCurve != null && projectedCurve.IsValid) return projectedCurve;
            }

            Mesh mesh = source as Mesh;
            if (mesh != null)
            {
                Mesh projectedMesh = MapMeshFallback(mesh, fastMorph);
                if (projectedMesh != null && projectedMesh.IsValid) return projectedMesh;
            }

            return null;
        }

        /// <summary>
        /// Returns a PolylineCurve approximation. A curve that is already a polyline maps vertex by
        /// vertex, so it keeps its vertex count, but the straight segments between mapped vertices
        /// do not follow the surface.
        /// </summary>
        private static Curve MapCurveFallback(Curve curve, SurfaceBoxMorph morph, double tolerance)
        {
            if (curve == null || !curve.IsValid) return null;

            Polyline polyline;
            if (curve.TryGetPolyline(out polyline))
            {
                List<Point3d> pts = new List<Point3d>();
                for (int i = 0; i < polyline.Count; i++)
                {
                    pts.Add(morph.MorphPoint(polyline[i]));
                }
                if (pts.Count >= 2) return new PolylineCurve(pts);
                return null;
            }

            double len = 0.0;
            try { len = curve.GetLength(); }
            catch { len = 0.0; }
            // A curve whose length fails to compute, or is no longer than the tolerance, returns
            // null and so fails.
            if (len <= tolerance) return null;

            // The step is max(20·tol, len/120), so the count is capped near 120 and floored at 8.
            // Example: len 1, tol 0.01 gives a step of 0.2 and 5 divisions, which are raised to 8.
            // len 100 gives a step of about 0.833 and roughly 120 divisions.
            int divs = Math.Max(8, Math.Min(512, (int)Math.Ceiling(len / Math.Max(tolerance * 20.0, len / 120.0))));
            Point3d[] divisionPts = null;
            // With includeEnds true, DivideByCount returns divs + 1 points, including both curve
            // ends.
            try { curve.DivideByCount(divs, true, out divisionPts); }
            catch { divisionPts = null; }

            if (divisionPts == null || divisionPts.Length < 2) return null;

            List<Point3d> morphedPts = new List<Point3d>();
            for (int i = 0; i < divisionPts.Length; i++)
            {
                morphedPts.Add(morph.MorphPoint(divisionPts[i]));
            }

            return new PolylineCurve(morphedPts);
        }

        /// <summary>
        /// Moves each vertex of a duplicate mesh through MorphPoint. Coordinates are stored back as
        /// floats, so the precision is single precision.
        /// </summary>
        private static Mesh MapMeshFallback(Mesh mesh, SurfaceBoxMorph morph)
        {
            if (mesh == null || !mesh.IsValid) return null;
            Mesh result = mesh.DuplicateMesh();
            if (result == null) return null;

            for (int i = 0; i < result.Vertices.Count; i++)
            {
                Point3d p = result.Vertices.Point3dAt(i);
                Point3d q = morph.MorphPoint(p);
                result.Vertices.SetVertex(i, (float)q.X, (float)q.Y, (float)q.Z);
            }

            // Normals are recomputed because the vertices moved. Errors here are ignored and the
            // moved mesh is still returned.
            try { result.Normals.ComputeNormals(); result.Compact(); }
            catch { }

            return result;
        }

        /// <summary>
        /// Prefers an exact or fitted plane. Otherwise it unions the world-aligned bounding boxes
        /// and checks for a box thin along X or Y. Example: a box of 0.05 × 100 × 50 with tol 0.01
        /// gives maxSize 100 and thin = max(0.2, 1) = 1. Only sx is thin, so the result is a YZ
        /// plane at bb.Min. Every other shape, including one thin along Z, falls back to WorldXY at
        /// the world origin.
        /// </summary>
        private static Plane DetectSourcePlane(List<GeometryBase> geometry, double tolerance)
        {
            Plane exactPlane;
            if (TryFindPlanarGeometryPlane(geometry, tolerance, out exactPlane))
            {
                return exactPlane;
            }

            BoundingBox bb = BoundingBox.Empty;
            for (int i = 0; i < geometry.Count; i++)
            {
                if (geometry[i] == null) continue;
                BoundingBox gbb = geometry[i].GetBoundingBox(true);
                if (gbb.IsValid) bb.Union(gbb);
            }

            // No item had a valid bounding box, so WorldXY is used.
            if (!bb.IsValid) return Plane.WorldXY;

            double sx = bb.Max.X - bb.Min.X;
            double sy = bb.Max.Y - bb.Min.Y;
            double sz = bb.Max.Z - bb.Min.Z;

            double maxSize = Math.Max(sx, Math.Max(sy, sz));
            double thin = Math.Max(tolerance * 20.0, maxSize * 0.01);
            Point3d origin = bb.Min;

            // Geometry smaller than the tolerance in every direction gets WorldXY rather than a
            // plane built from a degenerate box.
            if (maxSize <= tolerance) return Plane.WorldXY;

            if (sx <= thin && sy > thin && sz > thin)
            {
                return MakePlane(origin, Vector3d.YAxis, Vector3d.ZAxis);
            }
            if (sy <= thin && sx > thin && sz > thin)
            {
                return MakePlane(origin, Vector3d.XAxis, Vector3d.ZAxis);
            }
            return Plane.WorldXY;
        }

        /// <summary>
        /// The first item, in list order, that is a planar curve, a planar surface or a Brep with a
        /// planar face decides the plane, including its origin and axes. Meshes, points and
        /// non-planar items go on to a best-fit plane through sample points.
        /// </summary>
        private static bool TryFindPlanarGeometryPlane(List<GeometryBase> geometry, double tolerance, out Plane plane)
        {
            plane = Plane.Unset;
            if (geometry == null) return false;

            for (int i = 0; i < geometry.Count; i++)
            {
                GeometryBase g = geometry[i];
                if (g == null || !g.IsValid) continue;

                Curve curve = g as Curve;
                if (curve != null && curve.TryGetPlane(out plane, tolerance) && plane.IsValid) return true;

                Surface surface = g as Surface;
                if (surface != null && surface.TryGetPlane(out plane, tolerance) && plane.IsValid) return true;

                Brep brep = g as Brep;
                if (brep != null)
                {
                    for (int f = 0; f < brep.Faces.Count; f++)
                    {
                        if (brep.Faces[f].TryGetPlane(out plane, tolerance) && plane.IsValid) return true;
                    }
                }
            }

            // Up to 512 samples are fitted. The fit is accepted only if no sample lies farther
            // from it than max(20·tol, 1% of the sample box diagonal). Example: diagonal 200 and
            // tol 0.01 allow a deviation of 2.
            List<Point3d> samples = CollectSamplePoints(geometry, 512);
            // Fewer than three samples cannot define a plane, so the method reports no plane.
            if (samples.Count >= 3)
            {
                Plane fitted;
                var result = Plane.FitPlaneToPoints(samples, out fitted);
                if (result == Rhino.Geometry.PlaneFitResult.Success && fitted.IsValid)
                {
                    double maxDeviation = 0.0;
                    for (int i = 0; i < samples.Count; i++)
                    {
                        double d = Math.Abs(fitted.DistanceTo(samples[i]));
                        if (d > maxDeviation) maxDeviation = d;
                    }

                    BoundingBox bb = new BoundingBox(samples);
                    double diagonal = bb.Diagonal.Length;
                    double allowed = Math.Max(tolerance * 20.0, diagonal * 0.01);
                    if (maxDeviation <= allowed)
                    {
                        plane = fitted;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Unit axes before construction; if the axes cannot form a valid plane, WorldXY is
        /// returned instead.
        /// </summary>
        private static Plane MakePlane(Point3d origin, Vector3d x, Vector3d y)
        {
            x.Unitize();
            y.Unitize();
            Plane p = new Plane(origin, x, y);
            if (!p.IsValid) return Plane.WorldXY;
            return p;
        }

        /// <summary>
        /// Projects up to 2048 samples onto the plane's X, Y and Z axes and keeps the minima and
        /// the U/V spans. No height span is stored because MorphPoint uses only the offset above
        /// MinH.
        /// </summary>
        private static SourceBox BuildSourceBox(List<GeometryBase> geometry, Plane sourcePlane, double tolerance)
        {
            SourceBox box = new SourceBox();
            box.Plane = sourcePlane;
            box.Valid = false;

            List<Point3d> pts = CollectSamplePoints(geometry, 2048);
            // Returned with Valid false, so Solve fails every item.
            if (pts.Count == 0) return box;

            double minU = double.MaxValue, minV = double.MaxValue, minH = double.MaxValue;
            double maxU = double.MinValue, maxV = double.MinValue, maxH = double.MinValue;

            for (int i = 0; i < pts.Count; i++)
            {
                Vector3d rel = pts[i] - sourcePlane.Origin;

                double u = rel * sourcePlane.XAxis;
                double v = rel * sourcePlane.YAxis;
                double h = rel * sourcePlane.ZAxis;

                if (u < minU) minU = u;
                if (v < minV) minV = v;
                if (h < minH) minH = h;
                if (u > maxU) maxU = u;
                if (v > maxV) maxV = v;
                if (h > maxH) maxH = h;
            }

            double sizeU = maxU - minU;
            double sizeV = maxV - minV;

            // A zero span would divide by zero in MorphPoint. Example: with tol 0.01, minSize is
            // max(1, 1) = 1. A straight line along U then gets SizeV 1, every point has v = MinV
            // and nv = 0, and the whole line lands on the surface's start edge in that direction.
            double minSize = Math.Max(tolerance * 100.0, 1.0);
            if (Math.Abs(sizeU) <= tolerance) sizeU = minSize;
            if (Math.Abs(sizeV) <= tolerance) sizeV = minSize;

            box.MinU = minU;
            box.MinV = minV;
            box.MinH = minH;
            box.SizeU = sizeU;
            box.SizeV = sizeV;
            box.Valid = true;
            return box;
        }

        /// <summary>
        /// Samples are taken item by item in list order until maxPoints is reached, so with many
        /// items the later ones may add no samples.
        /// </summary>
        private static List<Point3d> CollectSamplePoints(List<GeometryBase> geometry, int maxPoints)
        {
            List<Point3d> points = new List<Point3d>();
            if (geometry == null) return points;

            for (int i = 0; i < geometry.Count; i++)
            {
                if (points.Count >= maxPoints) break;
                AddGeometrySamplePoints(geometry[i], points, maxPoints);
            }
            return points;
        }

        private static void AddGeometrySamplePoints(GeometryBase geometry, List<Point3d> points, int maxPoints)
        {
            if (geometry == null || points.Count >= maxPoints) return;

            Rhino.Geometry.Point p = geometry as Rhino.Geometry.Point;
            if (p != null)
            {
                points.Add(p.Location);
                return;
            }

            Curve curve = geometry as Curve;
            if (curve != null)
            {
                Polyline polyline;
                if (curve.TryGetPolyline(out polyline))
                {
                    for (int i = 0; i < polyline.Count && points.Count < maxPoints; i++) points.Add(polyline[i]);
                }
                else
                {
                    // The start and end are added on top of the division points, so they appear
                    // twice in the samples; this affects only counts, not the extents.
                    points.Add(curve.PointAtStart);
                    double len = 0.0;
                    try { len = curve.GetLength(); }
                    catch { len = 0.0; }
                    if (len > RhinoMath.ZeroTolerance)
                    {
                        // The step is max(len/24, 1), so curves of length 24 or more get about 24
                        // divisions and shorter ones get ceil(len), at least 4. Example: len 10
                        // gives 10, len 2 gives 4, len 500 gives about 24.
                        int divs = Math.Max(4, Math.Min(64, (int)Math.Ceiling(len / Math.Max(len / 24.0, 1.0))));
                        Point3d[] divisionPts = null;
                        try { curve.DivideByCount(divs, true, out divisionPts); }
                        catch { divisionPts = null; }
                        if (divisionPts != null)
                        {
                            for (int i = 0; i < divisionPts.Length && points.Count < maxPoints; i++) points.Add(divisionPts[i]);
                        }
                    }
                    points.Add(curve.PointAtEnd);
                }
                return;
            }

            Mesh mesh = geometry as Mesh;
            if (mesh != null)
            {
                // Strides through the vertices to take about 256 of them. Example: 1000 vertices
                // give step 3, about 334 samples, before the maxPoints cap.
                int step = Math.Max(1, mesh.Vertices.Count / 256);
                for (int i = 0; i < mesh.Vertices.Count && points.Count < maxPoints; i += step)
                {
                    points.Add(mesh.Vertices.Point3dAt(i));
                }
                return;
            }

            Brep brep = geometry as Brep;
            if (brep != null)
            {
                // Brep samples are its topology vertices plus the eight corners of its
                // world-aligned bounding box. For rotated shapes the corners can lie outside the
                // geometry and widen the source box.
                for (int i = 0; i < brep.Vertices.Count && points.Count < maxPoints; i++) points.Add(brep.Vertices[i].Location);
                BoundingBox bb = brep.GetBoundingBox(true);
                if (bb.IsValid) AddBoxCorners(bb, points, maxPoints);
                return;
            }

            Surface surface = geometry as Surface;
            if (surface != null)
            {
                // Surfaces contribute only bounding-box corners.
                BoundingBox bb = surface.GetBoundingBox(true);
                if (bb.IsValid) AddBoxCorners(bb, points, maxPoints);
                return;
            }

            // Any other geometry type falls back to the corners of its bounding box.
            BoundingBox fallback = geometry.GetBoundingBox(true);
            if (fallback.IsValid) AddBoxCorners(fallback, points, maxPoints);
        }

        private static void AddBoxCorners(BoundingBox box, List<Point3d> points, int maxPoints)
        {
            Point3d[] corners = box.GetCorners();
            if (corners == null) return;
            for (int i = 0; i < corners.Length && points.Count < maxPoints; i++) points.Add(corners[i]);
        }

        /// <summary>
        /// Checks run in this order: document object ids, BrepFace, Extrusion, other geometry,
        /// Point3d, and finally Grasshopper goo. Faces are copied out as one-face Breps and
        /// Extrusions become Breps, so the morph sees Brep geometry. A Guid with no matching
        /// object, a string, or an unknown type falls through to null and is reported as failed.
        /// </summary>
        private static GeometryBase ToGeometry(object value)
        {
            if (value == null) return null;
            value = Unwrap(value);
            if (value == null) return null;

            if (value is Guid)
            {
                Guid id = (Guid)value;
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                if (doc != null)
                {
                    RhinoObject obj = doc.Objects.FindId(id);
                    // The document object's geometry is duplicated so that morphing never changes
                    // the object in the model.
                    if (obj != null && obj.Geometry != null) return obj.Geometry.Duplicate();
                }
            }

            BrepFace face = value as BrepFace;
            if (face != null) return face.DuplicateFace(false);

            Extrusion ext = value as Extrusion;
            if (ext != null)
            {
                Brep b = ext.ToBrep();
                if (b != null) return b;
            }

            GeometryBase geom = value as GeometryBase;
            if (geom != null)
            {
                Extrusion geomExt = geom as Extrusion;
                if (geomExt != null)
                {
                    Brep b = geomExt.ToBrep();
                    if (b != null) return b;
                }
                return geom.Duplicate();
            }

            if (value is Point3d)
            {
                Point3d p = (Point3d)value;
                return new Rhino.Geometry.Point(p);
            }

            IGH_Goo goo = value as IGH_Goo;
            if (goo != null)
            {
                object script = null;
                try { script = goo.ScriptVariable(); }
                catch { script = null; }

                // The reference check stops endless recursion when ScriptVariable returns the goo
                // itself.
                if (script != null && script != value)
                {
                    GeometryBase sg = ToGeometry(script);
                    if (sg != null) return sg;
                }

                GeometryBase g;
                // Routed back through ToGeometry so that a cast Extrusion is still turned into a
                // Brep and the result is duplicated.
                if (goo.CastTo<GeometryBase>(out g) && g != null) return ToGeometry(g);

                Point3d p;
                if (goo.CastTo<Point3d>(out p)) return new Rhino.Geometry.Point(p);

                Curve curve;
                if (goo.CastTo<Curve>(out curve) && curve != null) return curve.DuplicateCurve();

                Brep brep;
                if (goo.CastTo<Brep>(out brep) && brep != null) return brep.DuplicateBrep();

                Surface surface;
                if (goo.CastTo<Surface>(out surface) && surface != null) return DuplicateSurfaceSafe(surface);

                Mesh mesh;
                if (goo.CastTo<Mesh>(out mesh) && mesh != null) return mesh.DuplicateMesh();

                Extrusion extrusion;
                if (goo.CastTo<Extrusion>(out extrusion) && extrusion != null)
                {
                    Brep b = extrusion.ToBrep();
                    if (b != null) return b;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the surface together with whether its normal should be read as reversed.
        /// BrepFace is tested before Surface because a BrepFace is also a Surface, and only the
        /// face branch records OrientationIsReversed. Plain surfaces are always treated as not
        /// reversed.
        /// </summary>
        private static TargetSurfaceInfo ToTargetSurface(object value)
        {
            if (value == null) return null;
            value = Unwrap(value);
            if (value == null) return null;

            TargetSurfaceInfo info = new TargetSurfaceInfo();
            info.Surface = null;
            info.Reversed = false;

            BrepFace face = value as BrepFace;
            if (face != null)
            {
                info.Surface = face.ToNurbsSurface();
                info.Reversed = face.OrientationIsReversed;
                return info;
            }

            Surface surface = value as Surface;
            if (surface != null)
            {
                info.Surface = DuplicateSurfaceSafe(surface);
                info.Reversed = false;
                return info;
            }

            Brep brep = value as Brep;
            // A Brep with no faces falls through and is finally returned as null.
            if (brep != null && brep.Faces.Count > 0) return BestBrepFaceSurface(brep);

            Extrusion extrusion = value as Extrusion;
            if (extrusion != null)
            {
                Brep extBrep = extrusion.ToBrep();
                if (extBrep != null && extBrep.Faces.Count > 0) return BestBrepFaceSurface(extBrep);
            }

            IGH_Goo goo = value as IGH_Goo;
            if (goo != null)
            {
                object script = null;
                try { script = goo.ScriptVariable(); }
                catch { script = null; }

                // Same recursion guard as in ToGeometry; a script value that gives no surface
                // falls back to the casts below.
                if (script != null && script != value)
                {
                    TargetSurfaceInfo sinfo = ToTargetSurface(script);
                    if (sinfo != null && sinfo.Surface != null) return sinfo;
                }

                Surface s;
                if (goo.CastTo<Surface>(out s) && s != null)
                {
                    info.Surface = DuplicateSurfaceSafe(s);
                    info.Reversed = false;
                    return info;
                }

                Brep b;
                if (goo.CastTo<Brep>(out b) && b != null && b.Faces.Count > 0) return BestBrepFaceSurface(b);

                Extrusion e;
                if (goo.CastTo<Extrusion>(out e) && e != null)
                {
                    Brep eb = e.ToBrep();
                    if (eb != null && eb.Faces.Count > 0) return BestBrepFaceSurface(eb);
                }
            }

            return null;
        }

        /// <summary>
        /// Tries a plain duplicate first and falls back to a NURBS conversion if the copy is not a
        /// Surface; returns null only if both attempts fail.
        /// </summary>
        private static Surface DuplicateSurfaceSafe(Surface surface)
        {
            if (surface == null) return null;

            GeometryBase duplicated = null;
            try { duplicated = surface.Duplicate(); }
            catch { duplicated = null; }

            Surface duplicatedSurface = duplicated as Surface;
            if (duplicatedSurface != null) return duplicatedSurface;

            try { return surface.ToNurbsSurface(); }
            catch { return null; }
        }

        /// <summary>
        /// Picks the face with the largest area. A face whose area cannot be computed counts as 0,
        /// and ties keep the earlier face. Because bestArea starts at −1, face 0 is chosen when
        /// every area is 0.
        /// </summary>
        private static TargetSurfaceInfo BestBrepFaceSurface(Brep brep)
        {
            if (brep == null || brep.Faces.Count == 0) return null;

            int bestIndex = 0;
            double bestArea = -1.0;

            for (int i = 0; i < brep.Faces.Count; i++)
            {
                double area = 0.0;
                try
                {
                    AreaMassProperties amp = AreaMassProperties.Compute(brep.Faces[i]);
                    if (amp != null) area = amp.Area;
                }
                catch { area = 0.0; }

                if (area > bestArea)
                {
                    bestArea = area;
                    bestIndex = i;
                }
            }

            return new TargetSurfaceInfo()
            {
                Surface = brep.Faces[bestIndex].ToNurbsSurface(),
                Reversed = brep.Faces[bestIndex].OrientationIsReversed
            };
        }

        private static void FlattenInput(object value, List<object> output)
        {
            if (value == null) return;

            object unwrapped = Unwrap(value);
            if (unwrapped == null) return;

            // Strings are enumerable as characters, so they are kept whole here; otherwise the
            // recursion below would split them into single characters.
            if (unwrapped is string)
            {
                output.Add(unwrapped);
                return;
            }

            if (unwrapped is GeometryBase || unwrapped is Point3d || unwrapped is Guid || unwrapped is BrepFace)
            {
                output.Add(unwrapped);
                return;
            }

            // Goo is kept intact rather than enumerated, so ToGeometry can use its casts.
            IGH_Goo goo = unwrapped as IGH_Goo;
            if (goo != null)
            {
                output.Add(goo);
                return;
            }

            IEnumerable enumerable = unwrapped as IEnumerable;
            if (enumerable != null)
            {
                foreach (object item in enumerable) FlattenInput(item, output);
                return;
            }

            // Unknown non-enumerable values are kept so that ToGeometry can reject them and report
            // them as failed.
            output.Add(unwrapped);
        }

        /// <summary>
        /// Removes one GH_ObjectWrapper layer only; nested wrappers are handled by the recursive
        /// callers.
        /// </summary>
        private static object Unwrap(object value)
        {
            if (value == null) return null;
            GH_ObjectWrapper wrapper = value as GH_ObjectWrapper;
            if (wrapper != null) return wrapper.Value;
            return value;
        }

        private static double DocTol()
        {
            try
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                // A missing document, or a tolerance at or below RhinoMath.ZeroTolerance, falls
                // through to the 0.01 default.
                if (doc != null && doc.ModelAbsoluteTolerance > RhinoMath.ZeroTolerance)
                    return doc.ModelAbsoluteTolerance;
            }
            catch { }
            return 1e-2;
        }

        protected override Bitmap Icon => IconLoader.Load(GetType());
        /// <summary>
        /// Grasshopper uses this id to match saved definitions to the component, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6F6B35F0-F239-4767-BEE8-7CF090F17D42");

        /// <summary>
        /// Reversed tells MorphPoint, through the XOR in Solve, to read the surface normal in the
        /// opposite direction.
        /// </summary>
        private class TargetSurfaceInfo
        {
            public Surface Surface;
            public bool Reversed;
        }

        /// <summary>
        /// MinU, MinV and MinH are measured from Plane.Origin along its axes. When Valid is true,
        /// SizeU and SizeV are larger than the tolerance, which keeps the divisions in MorphPoint
        /// finite.
        /// </summary>
        private class SourceBox
        {
            public Plane Plane;
            public double MinU;
            public double MinV;
            public double MinH;
            public double SizeU;
            public double SizeV;
            public bool Valid;
        }

        /// <summary>
        /// A SpaceMorph whose Morph calls apply MorphPoint to the geometry's points. Tolerance and
        /// PreserveStructure are SpaceMorph settings passed in by Solve.
        /// </summary>
        private class SurfaceBoxMorph : SpaceMorph
        {
            private readonly Surface surface;
            private readonly Interval domainU;
            private readonly Interval domainV;
            private readonly SourceBox box;
            private readonly bool swapUv;
            private readonly bool flipNormal;

            public SurfaceBoxMorph(Surface surface, Interval domainU, Interval domainV, SourceBox box,
                bool swapUv, bool flipNormal, double tolerance, bool preserveStructure)
            {
                this.surface = surface;
                this.domainU = domainU;
                this.domainV = domainV;
                this.box = box;
                this.swapUv = swapUv;
                this.flipNormal = flipNormal;
                this.Tolerance = tolerance;
                PreserveStructure = preserveStructure;
            }

            /// <summary>
            /// Example: with MinU 0 and SizeU 100, a point at u = 25 gives nu 0.25, which maps to
            /// su = 2.5 on a domain of [0, 10]. A height 3 above MinH is placed 3 units along the
            /// unit normal. Heights keep their length, while U/V distances are stretched to fit the
            /// surface.
            /// </summary>
            public override Point3d MorphPoint(Point3d point)
            {
                Vector3d rel = point - box.Plane.Origin;

                double u = rel * box.Plane.XAxis;
                double v = rel * box.Plane.YAxis;
                double h = rel * box.Plane.ZAxis;

                double nu = (u - box.MinU) / box.SizeU;
                double nv = (v - box.MinV) / box.SizeV;

                // Points outside the sampled extents, for example curve stretches between samples,
                // are pinned to the surface edge instead of running off the domain.
                nu = Clamp01(nu);
                nv = Clamp01(nv);

                double surfaceU = nu;
                double surfaceV = nv;
                if (swapUv)
                {
                    surfaceU = nv;
                    surfaceV = nu;
                }

                double su = domainU.ParameterAt(surfaceU);
                double sv = domainV.ParameterAt(surfaceV);

                Point3d basePoint = surface.PointAt(su, sv);
                Vector3d normal = surface.NormalAt(su, sv);
                // If the normal is unusable, the surface frame's normal is tried, and then world
                // Z, so the offset direction is always a valid vector.
                if (!normal.IsValid || normal.Length <= RhinoMath.ZeroTolerance)
                {
                    Plane frame;
                    if (surface.FrameAt(su, sv, out frame)) normal = frame.Normal;
                }
                if (!normal.IsValid || normal.Length <= RhinoMath.ZeroTolerance) normal = Vector3d.ZAxis;

                normal.Unitize();
                if (flipNormal) normal.Reverse();

                // Heights are measured from the lowest sample, so the lowest part of the input
                // lies on the surface and everything else sits above it along the normal.
                double offsetH = h - box.MinH;
                return basePoint + normal * offsetH;
            }

            private static double Clamp01(double value)
            {
                if (value < 0.0) return 0.0;
                if (value > 1.0) return 1.0;
                return value;
            }
        }
    }
}

/*
 * Cuts Brep, Surface, Extrusion and Mesh inputs with parallel planes spaced Distance apart along
 * Direction, counted from Start, and outputs the curves under each input's tree path. Execute
 * reads sources with their paths through SCCollectGeo and SCReadGeometry. It measures each
 * source's extent along the direction with SCGetRangeFromStart and creates one job per source and
 * plane. Jobs run in parallel or in sequence. Each worker builds its own working copies through
 * SCBuildWorkGeometry, cuts them in SCProcessJob and disposes them afterwards. Results fill an
 * array indexed like the job list, so output order does not depend on thread scheduling.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace CncPath
{
    /// <summary>
    /// CNC.Path SmartContour
    /// - Brep/Surface/Extrusion/Mesh support
    /// - DataTree output / path structure preserved
    /// - Pure Rhino.Geometry in the hot contour loop
    /// - Parallel contour generation across contour planes
    /// </summary>
    public class SmartContour : GH_Component
    {
        // =====================================================
        // Internal helper classes for SmartContour.
        // =====================================================

        private class SCGeoItem
        {
            /// <summary>
            /// Geometry as read from the input, not a copy. Path is the output branch that will
            /// receive its contours.
            /// </summary>
            public GeometryBase Geometry;
            public GH_Path Path;

            public SCGeoItem(GeometryBase geometry, GH_Path path)
            {
                Geometry = geometry;
                Path = path;
            }
        }

        private class SCContourJob
        {
            /// <summary>
            /// One job is one source cut by one plane. Offset equals LayerIndex times the spacing,
            /// measured along the unit direction from Start.
            /// </summary>
            public int SourceIndex;
            public int LayerIndex;
            public double Offset;

            public SCContourJob(int sourceIndex, int layerIndex, double offset)
            {
                SourceIndex = sourceIndex;
                LayerIndex = layerIndex;
                Offset = offset;
            }
        }

        private class SCJobResult
        {
            public int SourceIndex;
            public int LayerIndex;
            /// <summary>
            /// Starts empty. A job that cuts nothing keeps an empty list and is skipped when the
            /// output is assembled.
            /// </summary>
            public List<Curve> Curves;

            public SCJobResult(int sourceIndex, int layerIndex)
            {
                SourceIndex = sourceIndex;
                LayerIndex = layerIndex;
                Curves = new List<Curve>();
            }
        }

        private class SCWorkGeometry
        {
            /// <summary>
            /// SCBuildWorkGeometry sets at most one of Brep and Mesh, and SCProcessJob checks Brep
            /// first.
            /// </summary>
            public Brep Brep;
            public Mesh Mesh;

            public bool IsValid
            {
                get
                {
                    if (Brep != null && Brep.IsValid) return true;
                    if (Mesh != null && Mesh.IsValid) return true;
                    return false;
                }
            }

            /// <summary>
            /// Releases the working copy. Execute calls this once per cache entry, only after every
            /// job using that copy has finished.
            /// </summary>
            public void Dispose()
            {
                if (Brep != null) Brep.Dispose();
                if (Mesh != null) Mesh.Dispose();
                Brep = null;
                Mesh = null;
            }
        }

        public SmartContour()
            : base("SmartContour", "SmrtCntr",
                "Creates fast contour curves from Brep, Surface, Extrusion or Mesh geometry.",
                "CNC.Path", "Tools")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Tree access hands the whole structure to one SolveInstance call, so Execute sees
            // every branch and can keep its path.
            p.AddGenericParameter("Geo", "G", "Input Brep, Surface, Extrusion, Mesh, list or tree.", GH_ParamAccess.tree);
            p.AddVectorParameter("Direction", "D", "Contour direction.", GH_ParamAccess.item, Vector3d.ZAxis);
            p.AddNumberParameter("Distance", "S", "Distance between contour planes.", GH_ParamAccess.item, 10.0);
            p.AddPointParameter("Start", "P", "Start point for contour plane spacing.", GH_ParamAccess.item, Point3d.Origin);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddCurveParameter("Contours", "C", "Generated contour curves.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<IGH_Goo> geoStructure = null;
            Vector3d dir = Vector3d.ZAxis;
            double dist = 10.0;
            Point3d start = Point3d.Origin;

            // Without geometry the output is never set. The other inputs keep their defaults when
            // unset.
            if (!DA.GetDataTree(0, out geoStructure)) return;
            DA.GetData(1, ref dir);
            DA.GetData(2, ref dist);
            DA.GetData(3, ref start);

            DataTree<Curve> result = Execute(geoStructure, dir, dist, start);
            DA.SetDataTree(0, result);
        }

        /// <summary>
        /// Returns an empty tree on unusable spacing, no readable sources or no planes crossing any
        /// source.
        /// </summary>
        private static DataTree<Curve> Execute(object Geo, Vector3d Direction, double Distance, Point3d Start)
        {
            DataTree<Curve> result = new DataTree<Curve>();

            double tol = 0.001;
            if (RhinoDoc.ActiveDoc != null) tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // Falls back to 0.001 when there is no document or its tolerance is effectively zero.
            if (tol <= RhinoMath.ZeroTolerance) tol = 0.001;

            double d = Math.Abs(Distance);
            // Spacing is taken as an absolute value. A spacing at or below tol, including zero,
            // produces no contours.
            if (d <= tol) return result;

            Vector3d dir = Direction;
            if (!dir.IsValid || dir.Length <= RhinoMath.ZeroTolerance) dir = Vector3d.ZAxis;
            // A unit direction makes the dot products in SCGetRangeFromStart and the offsets below
            // true distances.
            dir.Unitize();

            Point3d start = Start;
            if (!start.IsValid) start = Point3d.Origin;

            // -------------------------------------------------
            // Read/store all source geometry with paths.
            // -------------------------------------------------
            List<SCGeoItem> sources = new List<SCGeoItem>();
            // The {0} base path is used only for plain lists or single objects. Tree input keeps
            // its own paths.
            SCCollectGeo(Geo, sources, new GH_Path(0));

            if (sources.Count == 0) return result;

            // -------------------------------------------------
            // Build all contour jobs sequentially,
            // in increasing layer order along Direction.
            // -------------------------------------------------
            List<SCContourJob> jobs = new List<SCContourJob>();

            for (int s = 0; s < sources.Count; s++)
            {
                GeometryBase g = sources[s].Geometry;
                if (g == null) continue;

                // The bounding box can be wider along the direction than the geometry itself.
                // Planes that miss the geometry just yield empty results.
                BoundingBox bb = g.GetBoundingBox(true);
                if (!bb.IsValid) continue;

                double minT;
                double maxT;
                SCGetRangeFromStart(bb, start, dir, out minT, out maxT);

                // Sources thinner than tol along the direction, such as a planar surface facing
                // it, get no contours.
                if ((maxT - minT) <= tol) continue;

                // Example with d = 10 and tol = 0.001: minT = 3, maxT = 27 give layers
                // ceil(0.2999) = 1 through floor(2.7001) = 2, so planes at 10 and 20. minT = 0
                // gives ceil(-0.0001) = 0, keeping a plane that touches the boundary. Negative
                // layers occur when geometry lies behind Start.
                int minLayer = (int)Math.Ceiling((minT - tol) / d);
                int maxLayer = (int)Math.Floor((maxT + tol) / d);

                if (maxLayer < minLayer) continue;

                for (int layer = minLayer; layer <= maxLayer; layer++)
                {
                    // Planes lie on one grid anchored at Start, so neighbouring sources are cut at
                    // matching heights.
                    jobs.Add(new SCContourJob(s, layer, layer * d));
                }
            }

            if (jobs.Count == 0) return result;

            // Each slot matches the job at the same index, and each job writes only its own slot.
            SCJobResult[] results = new SCJobResult[jobs.Count];

            // One core is left free. The cap avoids starting more workers than there are jobs.
            int threadCount = Math.Max(1, Environment.ProcessorCount - 1);
            if (threadCount > jobs.Count) threadCount = jobs.Count;

            // -------------------------------------------------
            // Parallel contour generation.
            //
            // Parallelize over all contour planes, not over sources only.
            // Each job gets its own deterministic result bucket.
            // -------------------------------------------------
            if (jobs.Count >= 24 && threadCount > 1)
            {
                // Guards only the building of working copies, which reads the shared source
                // objects.
                object buildLock = new object();

                ParallelOptions opts = new ParallelOptions();
                opts.MaxDegreeOfParallelism = threadCount;

                // Three delegates: a per-task cache is created, reused across that task's
                // iterations, then disposed when the task ends.
                Parallel.For(
                    0,
                    jobs.Count,
                    opts,
                    delegate()
                    {
                        return new Dictionary<int, SCWorkGeometry>();
                    },
                    delegate(int idx, ParallelLoopState loop, Dictionary<int, SCWorkGeometry> local)
                    {
                        SCContourJob job = jobs[idx];

                        // Thread-local work cache.
                        SCWorkGeometry wg;
                        // A task builds a copy of a source the first time it meets it, so no
                        // working copy is shared between tasks. The same source may be copied once
                        // per task.
                        if (!local.TryGetValue(job.SourceIndex, out wg))
                        {
                            // Working copies are built one at a time.
                            lock (buildLock)
                            {
                                wg = SCBuildWorkGeometry(sources[job.SourceIndex].Geometry);
                            }

                            local[job.SourceIndex] = wg;
                        }

                        // The result goes to slot idx, never appended, so final order follows the
                        // job list and not completion order.
                        results[idx] = SCProcessJob(job, wg, start, dir, tol);
                        return local;
                    },
                    delegate(Dictionary<int, SCWorkGeometry> local)
                    {
                        // Disposal happens only after the task has run all its iterations, so no
                        // job still holds a disposed copy.
                        foreach (KeyValuePair<int, SCWorkGeometry> pair in local)
                        {
                            if (pair.Value != null) pair.Value.Dispose();
                        }
                    });
            }
            else
            {
                // Small workloads: no threading overhead, still one work cache per source.
                Dictionary<int, SCWorkGeometry> localCache = new Dictionary<int, SCWorkGeometry>();

                // Fewer than 24 jobs, or a single thread, run in order with one cache of copies
                // shared by all jobs.
                for (int i = 0; i < jobs.Count; i++)
                {
                    SCContourJob job = jobs[i];

                    SCWorkGeometry wg;
                    if (!localCache.TryGetValue(job.SourceIndex, out wg))
                    {
                        wg = SCBuildWorkGeometry(sources[job.SourceIndex].Geometry);
                        localCache[job.SourceIndex] = wg;
                    }

                    results[i] = SCProcessJob(job, wg, start, dir, tol);
                }

                foreach (KeyValuePair<int, SCWorkGeometry> pair in localCache)
                {
                    if (pair.Value != null) pair.Value.Dispose();
                }
            }

            // -------------------------------------------------
            // Store every contour result in its original
            // DataTree path: Input branch path -> Output branch path.
            // -------------------------------------------------
            for (int i = 0; i < results.Length; i++)
            {
                // Walking results in job order emits each source's curves by ascending layer.
                // Sources are emitted in their read order.
                SCJobResult rr = results[i];
                if (rr == null) continue;

                if (rr.Curves == null || rr.Curves.Count == 0) continue;

                // Several sources can share a path, as with items of one input branch. Their
                // curves are appended to the same branch.
                GH_Path path = sources[rr.SourceIndex].Path;

                for (int k = 0; k < rr.Curves.Count; k++)
                {
                    Curve cc = rr.Curves[k];
                    if (cc == null) continue;

                    result.Add(cc, path);
                }
            }

            return result;
        }

        // =====================================================
        // Pure Rhino.Geometry contour processor.
        // No Grasshopper objects in the hot path.
        // =====================================================

        private static SCJobResult SCProcessJob(SCContourJob job, SCWorkGeometry wg, Point3d start, Vector3d dir, double tol)
        {
            // Cuts one working copy with one plane and returns its cleaned curves. A null or
            // invalid copy yields an empty result.
            SCJobResult result = new SCJobResult(job.SourceIndex, job.LayerIndex);

            if (wg == null) return result;
            if (!wg.IsValid) return result;

            // Contour plane from origin and normal.
            Point3d origin = start + dir * job.Offset;
            // The plane's normal is the contour direction, so it lies perpendicular to that
            // direction at the job's offset.
            Plane plane = new Plane(origin, dir);

            if (wg.Brep != null)
            {
                Curve[] curves;
                Point3d[] points;

                // Intersection points returned beside the curves are ignored. Only curves pass
                // through SCAddClean.
                if (Intersection.BrepPlane(wg.Brep, plane, tol, out curves, out points))
                {
                    SCAddClean(result.Curves, curves, tol);
                }

                // A Brep copy never falls through to the mesh branch.
                return result;
            }

            if (wg.Mesh != null)
            {
                Polyline[] lines = Intersection.MeshPlane(wg.Mesh, plane);

                if (lines != null && lines.Length > 0)
                {
                    for (int i = 0; i < lines.Length; i++)
                    {
                        Polyline pl = lines[i];
                        if (pl == null) continue;
                        if (pl.Count < 2) continue;
                        // Mesh sections no longer than 5 × tol are dropped, e.g. 0.005 at tol
                        // 0.001.
                        if (pl.Length <= tol * 5.0) continue;

                        result.Curves.Add(new PolylineCurve(pl));
                    }
                }
            }

            return result;
        }

        // =====================================================
        // Source collection: preserves branch/path structure.
        // =====================================================

        private static void SCCollectGeo(object input, List<SCGeoItem> items, GH_Path basePath)
        {
            // Appends to items and handles three input forms: a Grasshopper tree, any other
            // enumerable, or a single object.
            if (input == null) return;

            GH_Structure<IGH_Goo> structure = input as GH_Structure<IGH_Goo>;
            if (structure != null)
            {
                for (int pi = 0; pi < structure.PathCount; pi++)
                {
                    GH_Path p = structure.get_Path(pi);
                    IList branch = structure.get_Branch(p);

                    if (branch == null) continue;

                    for (int bi = 0; bi < branch.Count; bi++)
                    {
                        GeometryBase geo = SCReadGeometry(branch[bi]);
                        // Each readable item keeps its branch path. Unreadable items are skipped
                        // without a message.
                        if (geo != null) items.Add(new SCGeoItem(geo, p));
                    }
                }

                return;
            }

            IEnumerable ie = input as IEnumerable;
            // Strings are excluded because they enumerate as characters.
            if (ie != null && !(input is string))
            {
                int idx = 0;
                foreach (object item in ie)
                {
                    GeometryBase geo = SCReadGeometry(item);
                    if (geo != null)
                    {
                        // idx counts only readable items, so [brep, null, mesh] gives paths {0;0}
                        // and {0;1}.
                        GH_Path p = new GH_Path(basePath).AppendElement(idx);
                        items.Add(new SCGeoItem(geo, p));
                        idx++;
                    }
                }

                return;
            }

            GeometryBase single = SCReadGeometry(input);
            if (single != null) items.Add(new SCGeoItem(single, basePath));
        }

        /// <summary>
        /// Returns null for anything it cannot turn into geometry. That includes geometry not found
        /// in the active document by Guid.
        /// </summary>
        private static GeometryBase SCReadGeometry(object obj)
        {
            if (obj == null) return null;

            GeometryBase geo = obj as GeometryBase;
            if (geo != null) return geo;

            GH_ObjectWrapper wrapper = obj as GH_ObjectWrapper;
            if (wrapper != null && wrapper.Value != null)
            {
                // Unwraps and reruns the same checks on the wrapped value.
                return SCReadGeometry(wrapper.Value);
            }

            IGH_Goo goo = obj as IGH_Goo;
            if (goo != null)
            {
                Brep br;
                // Casts are tried in this order, so a goo that converts to both Brep and Surface
                // comes back as a Brep.
                if (goo.CastTo(out br) && br != null) return br;

                Surface srf;
                if (goo.CastTo(out srf) && srf != null) return srf;

                Extrusion ext;
                if (goo.CastTo(out ext) && ext != null) return ext;

                Mesh mesh;
                if (goo.CastTo(out mesh) && mesh != null) return mesh;

                GeometryBase castGeo;
                if (goo.CastTo(out castGeo) && castGeo != null) return castGeo;
            }

            Guid id = Guid.Empty;
            // A bare Guid is looked up among the active document's objects.
            if (obj is Guid) id = (Guid)obj;

            if (id != Guid.Empty && RhinoDoc.ActiveDoc != null)
            {
                Rhino.DocObjects.RhinoObject ro = RhinoDoc.ActiveDoc.Objects.FindId(id);
                if (ro != null && ro.Geometry != null) return ro.Geometry;
            }

            return null;
        }

        // =====================================================
        // Working copies: meshes are duplicated and compacted,
        // Brep/Surface/Extrusion are solved on Brep copies.
        // =====================================================

        private static SCWorkGeometry SCBuildWorkGeometry(GeometryBase g)
        {
            // Returns a new working copy that holds no reference to g's own object. Types other
            // than Brep, Surface, Extrusion and Mesh return null, and their jobs then yield
            // nothing.
            if (g == null) return null;

            SCWorkGeometry wx = new SCWorkGeometry();

            Brep br = g as Brep;
            if (br != null)
            {
                wx.Brep = br.DuplicateBrep();
                return wx;
            }

            Surface srf = g as Surface;
            if (srf != null)
            {
                // Surfaces and extrusions are converted to Breps, so a single BrepPlane path
                // serves all three.
                wx.Brep = srf.ToBrep();
                return wx;
            }

            Extrusion ext = g as Extrusion;
            if (ext != null)
            {
                wx.Brep = ext.ToBrep();
                return wx;
            }

            Mesh mesh = g as Mesh;
            if (mesh != null)
            {
                wx.Mesh = mesh.DuplicateMesh();
                // The mesh copy is compacted before cutting.
                wx.Mesh.Compact();
                return wx;
            }

            return null;
        }


        private static void SCAddClean(List<Curve> result, Curve[] curves, double tol)
        {
            if (result == null) return;
            if (curves == null) return;

            // Example: tol 0.001 gives a 0.002 threshold. The 1e-5 floor applies once tol drops
            // below 5e-6.
            double minDiagonal = Math.Max(tol * 2.0, 1e-5);

            for (int i = 0; i < curves.Length; i++)
            {
                Curve crv = curves[i];
                if (crv == null) continue;
                if (!crv.IsValid) continue;

                // Do NOT reject closed contours because of their overall length.
                // Only reject actually tiny bounding boxes.
                BoundingBox bb = crv.GetBoundingBox(false);
                if (!bb.IsValid) continue;
                // A tiny bounding box, not a short length, marks a curve as a fragment.
                if (bb.Diagonal.Length <= minDiagonal) continue;

                result.Add(crv);
            }
        }

        private static void SCGetRangeFromStart(
            BoundingBox bb,
            Point3d start,
            Vector3d dir,
            out double minT,
            out double maxT)
        {
            // Projects all 8 box corners because the extreme values along an arbitrary direction
            // always fall on corners.
            Point3d[] pts = bb.GetCorners();

            minT = double.MaxValue;
            maxT = double.MinValue;

            for (int i = 0; i < pts.Length; i++)
            {
                Vector3d v = pts[i] - start;
                // Dot product of the offset from start with the unit direction. A corner at
                // (0,0,25) with start at origin and direction +Z gives t = 25.
                double t = v.X * dir.X + v.Y * dir.Y + v.Z * dir.Z;

                if (t < minT) minT = t;
                if (t > maxT) maxT = t;
            }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return IconLoader.Load(GetType()); }
        }

        public override Guid ComponentGuid
        {
            // Grasshopper identifies the component in saved definitions by this GUID, so changing
            // it stops existing files from finding the component.
            get { return new Guid("9B4D5A23-57F5-4A75-8E70-A0C22D8878A5"); }
        }
    }
}

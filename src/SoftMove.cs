/*
 * Builds a deformed mesh from a base shape and a set of attractors. A mesh base is copied and its
 * vertices are moved. Any other base is reduced to one surface, sampled on a U×V grid and rebuilt
 * as a quad mesh. Attractor inputs are unwrapped, flattened and turned into items that each carry
 * a radius, strength, Gaussian falloff and optional direction. Every vertex or grid point then
 * sums the Gaussian pushes of all attractors within reach, using an RTree for point attractors and
 * bounding-box culling for the rest.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace CncPath
{
    /// <summary>
    /// Grasshopper component with one mesh output; all geometry work is in static helpers, so each
    /// solve starts from fresh state.
    /// </summary>
    public class SoftMove : GH_Component
    {
        private const int UCNT_DEF = 36;
        private const int VCNT_DEF = 36;

        public SoftMove()
          : base("SoftMove", "SoftMove",
            "Deforms rectangle, surface, brep, mesh, extrusion, box, or subd using per-attractor radius, strength, and optional direction.",
            "CNC.Path", "Tools")
        {
        }

        /// <summary>
        /// Input indices 0–6 are fixed by registration order, and SolveInstance and the p[4] flag
        /// below depend on that order.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("BaseSrf", "B", "Base rectangle, surface, brep, mesh, extrusion, box, or subd.", GH_ParamAccess.item);
            p.AddGenericParameter("AttGeo", "A", "Attractor geometry list. Supports points, curves, surfaces, breps, meshes, extrusions, boxes, rectangles, and subd.", GH_ParamAccess.list);
            // The default 20.0 here and the 20.0 fallback in PickDouble should agree, or an empty
            // list would behave differently from an unconnected input.
            p.AddNumberParameter("Radius", "R", "Attractor radius. Single value applies to all attractors. List values apply per attractor.", GH_ParamAccess.list, 20.0);
            p.AddNumberParameter("Strength", "S", "Deformation strength. Single value applies to all attractors. List values apply per attractor.", GH_ParamAccess.list, 5.0);
            p.AddVectorParameter("Direction", "D", "Optional deformation direction. Empty uses base normal. Single vector applies to all attractors. List values apply per attractor.", GH_ParamAccess.list);
            // Index 4 is the Direction parameter, so the component can run with no vectors; each
            // point then falls back to its own base normal.
            p[4].Optional = true;
            // The U and V counts only matter for non-mesh bases, because a mesh base keeps its own
            // topology.
            p.AddIntegerParameter("UCount", "U", "Mesh resolution in U direction for surface-like bases.", GH_ParamAccess.item, UCNT_DEF);
            p.AddIntegerParameter("VCount", "V", "Mesh resolution in V direction for surface-like bases.", GH_ParamAccess.item, VCNT_DEF);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddMeshParameter("OutMesh", "M", "Deformed mesh output.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Without a base the method returns before setting any output. The list reads are not
        /// checked, so a missing list stays empty and later falls back to the defaults in
        /// PickDouble.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object baseInput = null;
            List<object> attractors = new List<object>();
            List<double> radii = new List<double>();
            List<double> strengths = new List<double>();
            List<Vector3d> directions = new List<Vector3d>();
            int uCount = UCNT_DEF;
            int vCount = VCNT_DEF;

            if (!DA.GetData(0, ref baseInput)) return;
            DA.GetDataList(1, attractors);
            DA.GetDataList(2, radii);
            DA.GetDataList(3, strengths);
            DA.GetDataList(4, directions);
            DA.GetData(5, ref uCount);
            DA.GetData(6, ref vCount);

            Mesh result = Solve(baseInput, attractors, radii, strengths, directions, uCount, vCount);
            DA.SetData(0, result);
        }

        /// <summary>
        /// Counts of zero or less fall back to 36, but a count of 1 is kept and rejected because a
        /// grid needs at least two samples per side. Attractors are prepared once, before the base
        /// is classified, so the mesh and surface paths share one AttractorData. A mesh base wins
        /// over every surface conversion.
        /// </summary>
        private static Mesh Solve(object baseInput, List<object> attractors, List<double> radii, List<double> strengths, List<Vector3d> directions, int uCount, int vCount)
        {
            int ucnt = uCount > 0 ? uCount : UCNT_DEF;
            int vcnt = vCount > 0 ? vCount : VCNT_DEF;
            if (ucnt < 2 || vcnt < 2) return null;

            double tolerance = DocTol();

            object rawBase = ToRawGeometryObject(baseInput);
            AttractorData data = PrepareAttractors(attractors, radii, strengths, directions, tolerance);

            Mesh directMesh = CoerceDirectMesh(rawBase);
            if (directMesh != null)
            {
                return SolveMeshBase(directMesh, data);
            }

            Surface baseSurface = CoerceSurface(rawBase, tolerance);
            if (baseSurface == null) return null;

            return SolveSurfaceBase(baseSurface, data, ucnt, vcnt);
        }

        /// <summary>
        /// Samples the surface on a ucnt×vcnt grid spread evenly over its parameter domain, deforms
        /// each sample and meshes the grid. Cells whose centre lies outside a trimmed face are
        /// dropped.
        /// </summary>
        private static Mesh SolveSurfaceBase(Surface baseSurface, AttractorData data, int ucnt, int vcnt)
        {
            Interval du = baseSurface.Domain(0);
            Interval dv = baseSurface.Domain(1);

            double[] uParams = new double[ucnt];
            double[] vParams = new double[vcnt];

            // The normalized step is i/(count-1), so with ucnt=36 the 36 samples sit at 0, 1/35 …
            // 35/35 and hit both domain ends.
            double uDen = Math.Max(ucnt - 1, 1);
            double vDen = Math.Max(vcnt - 1, 1);

            for (int i = 0; i < ucnt; i++)
                uParams[i] = du.ParameterAt(i / uDen);

            for (int j = 0; j < vcnt; j++)
                vParams[j] = dv.ParameterAt(j / vDen);

            // Points are stored row by row with U varying fastest, so the sample at (i, j) sits at
            // index j*ucnt+i, which is the layout MeshFromPointGrid expects.
            Point3d[] pts = new Point3d[ucnt * vcnt];
            int k = 0;

            for (int j = 0; j < vcnt; j++)
            {
                double v = vParams[j];

                for (int i = 0; i < ucnt; i++)
                {
                    double u = uParams[i];

                    Point3d basePt = baseSurface.PointAt(u, v);
                    // The normal is only evaluated when something will move, so an undeformed grid
                    // never pays for NormalAt.
                    Vector3d baseNormal = Vector3d.ZAxis;

                    if (data != null && data.DoDeform)
                    {
                        baseNormal = baseSurface.NormalAt(u, v);
                        // A zero normal from a degenerate spot such as a pole is replaced by world
                        // Z, so the unitize step never works on a zero vector.
                        if (baseNormal.IsTiny(1e-12)) baseNormal = Vector3d.ZAxis;
                        baseNormal.Unitize();

                        Vector3d move = ComputeMoveVector(basePt, baseNormal, data);
                        if (!move.IsTiny(1e-12))
                            basePt += move;
                    }

                    pts[k++] = basePt;
                }
            }

            // SurfaceFromBrepLargestFace returns a BrepFace, so bases from breps, boxes,
            // rectangles and closed curves get trim testing here. A plain untrimmed Surface gives
            // null, and every cell stays inside.
            BrepFace face = baseSurface as BrepFace;
            // One flag per grid cell, indexed j*(ucnt-1)+i. It stays all false when there is no
            // face.
            bool[] outside = new bool[(ucnt - 1) * (vcnt - 1)];
            for (int j = 0; face != null && j < vcnt - 1; j++)
                for (int i = 0; i < ucnt - 1; i++)
                    outside[j * (ucnt - 1) + i] = face.IsPointOnFace(0.5 * (uParams[i] + uParams[i + 1]), 0.5 * (vParams[j] + vParams[j + 1])) == PointFaceRelation.Exterior;

            return MeshFromPointGrid(pts, ucnt, vcnt, outside);
        }

        /// <summary>
        /// Works on a copy so the caller's mesh is never changed. It cleans the copy, moves each
        /// vertex along its own normal or the attractor direction, then recomputes normals.
        /// </summary>
        private static Mesh SolveMeshBase(Mesh inputMesh, AttractorData data)
        {
            if (inputMesh == null || !inputMesh.IsValid) return null;

            Mesh mesh = inputMesh.DuplicateMesh();
            if (mesh == null || !mesh.IsValid) return null;

            // Cleanup failures are swallowed so that a mesh which cannot be culled still gets
            // deformed as it is.
            try { mesh.Vertices.CullUnused(); } catch { }
            try { mesh.Faces.CullDegenerateFaces(); } catch { }

            try
            {
                // Vertex normals are computed before deformation because the loop below reads them
                // as the push direction for each vertex.
                mesh.Normals.ComputeNormals();
                mesh.FaceNormals.ComputeFaceNormals();
            }
            catch
            {
            }

            // After culling, a mesh with fewer than three vertices or no faces has nothing to
            // deform and yields null.
            if (mesh.Vertices.Count < 3 || mesh.Faces.Count < 1)
                return null;

            if (data != null && data.DoDeform)
            {
                // Every displaced position is computed into this buffer first and written back in
                // a second pass.
                Point3d[] newPts = new Point3d[mesh.Vertices.Count];

                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    Point3f v = mesh.Vertices[i];
                    Point3d p = new Point3d(v.X, v.Y, v.Z);

                    Vector3d baseNormal = Vector3d.ZAxis;

                    try
                    {
                        // Normals are only used when their count matches the vertices; otherwise
                        // every vertex is pushed along world Z or the attractor direction.
                        if (mesh.Normals != null && mesh.Normals.Count == mesh.Vertices.Count)
                        {
                            Vector3f n = mesh.Normals[i];
                            baseNormal = new Vector3d(n.X, n.Y, n.Z);
                        }
                    }
                    catch
                    {
                        baseNormal = Vector3d.ZAxis;
                    }

                    if (baseNormal.IsTiny(1e-12))
                        baseNormal = Vector3d.ZAxis;

                    baseNormal.Unitize();

                    Vector3d move = ComputeMoveVector(p, baseNormal, data);
                    if (!move.IsTiny(1e-12))
                        p += move;

                    newPts[i] = p;
                }

                for (int i = 0; i < newPts.Length; i++)
                {
                    Point3d p = newPts[i];
                    // Vertices are stored in single precision, so the double-precision result is
                    // cast to float on write-back.
                    mesh.Vertices.SetVertex(i, (float)p.X, (float)p.Y, (float)p.Z);
                }
            }

            try
            {
                // Normals are recomputed and unified after the move so that shading and
                // orientation follow the deformed shape and not the original one.
                mesh.Normals.ComputeNormals();
                mesh.FaceNormals.ComputeFaceNormals();
                mesh.UnifyNormals();
            }
            catch
            {
            }

            mesh.Compact();
            return mesh;
        }

        /// <summary>
        /// Sums the displacement from every attractor in range of the point, so overlapping
        /// attractors add their pushes. Point attractors are found through the RTree. Curves and
        /// surface-like items are culled by their expanded box and then measured to their closest
        /// point.
        /// </summary>
        private static Vector3d ComputeMoveVector(Point3d point, Vector3d baseNormal, AttractorData data)
        {
            Vector3d totalMove = Vector3d.Zero;

            if (data == null || !data.DoDeform || data.Items == null || data.Items.Count == 0)
                return totalMove;

            // The query cube uses the largest radius of all items, so it finds every point
            // attractor that could reach. Each hit is then checked against its own radius.
            if (data.PointTree != null && data.MaxRadius > 0.0)
            {
                double r = data.MaxRadius;
                // For example, with MaxRadius 20 at point (0,0,0) the search box spans
                // (-20,-20,-20) to (20,20,20).
                BoundingBox queryBox = new BoundingBox(
                    new Point3d(point.X - r, point.Y - r, point.Z - r),
                    new Point3d(point.X + r, point.Y + r, point.Z + r));

                EventHandler<RTreeEventArgs> handler = delegate (object sender, RTreeEventArgs args)
                {
                    int idx = args.Id;
                    // RTree ids are indices into data.Items, as inserted in PrepareAttractors, so
                    // the range guard protects the lookup.
                    if (idx < 0 || idx >= data.Items.Count) return;

                    AttractorItem item = data.Items[idx];
                    if (item == null || item.Kind != AttractorKind.Point) return;

                    double d2 = DistanceSquared(point, item.Point);
                    if (d2 > item.RadiusSquared) return;

                    AddContribution(point, baseNormal, item, d2, ref totalMove);
                };

                data.PointTree.Search(queryBox, handler);
            }

            // The point kind is skipped here because it was already handled by the tree search,
            // which stops point attractors from being counted twice.
            for (int i = 0; i < data.Items.Count; i++)
            {
                AttractorItem item = data.Items[i];
                if (item == null) continue;
                if (item.Kind == AttractorKind.Point) continue;

                // ExpandedBBox is already grown by the radius, so this test only rejects points
                // that lie well outside the radius of the geometry. The exact distance check
                // follows.
                if (Dist2PointBBox(point, item.ExpandedBBox) > item.RadiusSquared)
                    continue;

                if (item.Kind == AttractorKind.Curve)
                {
                    double t;
                    // The curve stores its own copy from BuildAttractorItem, so the closest-point
                    // search never touches the input geometry.
                    if (item.Curve != null && item.Curve.ClosestPoint(point, out t))
                    {
                        Point3d pc = item.Curve.PointAt(t);
                        double d2 = DistanceSquared(point, pc);
                        if (d2 <= item.RadiusSquared)
                            AddContribution(point, baseNormal, item, d2, ref totalMove);
                    }
                }
                else if (item.Kind == AttractorKind.SurfaceLike)
                {
                    Point3d pc;
                    // The radius is passed as a search limit; brep and mesh searches return false
                    // when nothing lies within it.
                    if (ClosestPointSurfaceLike(item.SurfaceLike, point, item.Radius, out pc))
                    {
                        double d2 = DistanceSquared(point, pc);
                        if (d2 <= item.RadiusSquared)
                            AddContribution(point, baseNormal, item, d2, ref totalMove);
                    }
                }
            }

            return totalMove;
        }

        /// <summary>
        /// Adds a Gaussian push: strength × exp(-d² / (2σ²)), along the item direction if it has
        /// one, otherwise along the local base normal. A negative strength pushes the opposite way.
        /// </summary>
        private static void AddContribution(Point3d point, Vector3d baseNormal, AttractorItem item, double distanceSquared, ref Vector3d totalMove)
        {
            if (item == null) return;

            Vector3d dir = item.HasDirection ? item.Direction : baseNormal;
            if (dir.IsTiny(1e-12))
                dir = Vector3d.ZAxis;

            dir.Unitize();

            // With σ = radius/3, radius 20 gives Inv2SigmaSquared = 1/(2·6.667²) ≈ 0.01125. At d =
            // 10 that is exp(-1.125) ≈ 0.325, so strength 5 moves about 1.62. At d = radius the
            // factor is exp(-4.5) ≈ 0.011, so the push nearly vanishes at the edge.
            double falloff = Math.Exp(-distanceSquared * item.Inv2SigmaSquared);
            double magnitude = item.Strength * falloff;

            totalMove = totalMove + (dir * magnitude);
        }

        /// <summary>
        /// Turns the raw attractor list into AttractorData. It flattens nested inputs, pairs each
        /// flattened item with a radius, strength and direction, drops items that cannot act, and
        /// indexes point attractors in an RTree. DoDeform stays false unless at least one item
        /// survives.
        /// </summary>
        private static AttractorData PrepareAttractors(List<object> attractors, List<double> radii, List<double> strengths, List<Vector3d> directions, double tolerance)
        {
            AttractorData data = new AttractorData();
            if (attractors == null || attractors.Count == 0)
                return data;

            List<object> flatAttractors = new List<object>();
            for (int i = 0; i < attractors.Count; i++)
                FlattenAttractorInput(attractors[i], flatAttractors);

            if (flatAttractors.Count == 0)
                return data;

            // Radius, strength and direction are indexed by position in the flattened list, so a
            // nested input uses one value per inner element. Skipped items still use up their
            // index.
            for (int i = 0; i < flatAttractors.Count; i++)
            {
                double radius = PickDouble(radii, i, 20.0);
                double strength = PickDouble(strengths, i, 5.0);

                // A negative radius is taken as its absolute value, so -20 and 20 act the same.
                if (radius < 0.0)
                    radius = Math.Abs(radius);

                // Radii at or below the document tolerance and near-zero strengths cannot move
                // anything, so they are dropped before any geometry is built.
                if (radius <= tolerance || Math.Abs(strength) <= RhinoMath.ZeroTolerance)
                    continue;

                Vector3d directionValue;
                bool hasDirection = PickDirection(directions, i, out directionValue);

                AttractorItem item = BuildAttractorItem(flatAttractors[i], radius, strength, hasDirection, directionValue, tolerance);
                if (item == null) continue;

                data.Items.Add(item);

                // MaxRadius sizes the RTree query box in ComputeMoveVector, so it must cover every
                // item, including curves and surfaces.
                if (radius > data.MaxRadius)
                    data.MaxRadius = radius;
            }

            if (data.Items.Count == 0)
                return data;

            RTree tree = new RTree();
            bool anyPoints = false;

            for (int i = 0; i < data.Items.Count; i++)
            {
                AttractorItem item = data.Items[i];
                if (item == null) continue;
                if (item.Kind != AttractorKind.Point) continue;

                // The id is the index in data.Items, not in flatAttractors, because skipped inputs
                // make the two lists differ.
                tree.Insert(item.Point, i);
                anyPoints = true;
            }

            // With no point attractors the tree is left null, and ComputeMoveVector skips the tree
            // search.
            data.PointTree = anyPoints ? tree : null;
            data.DoDeform = true;
            return data;
        }

        /// <summary>
        /// Builds one attractor item and classifies it as a point, a curve or a surface-like
        /// object. Boxes, extrusions, SubD and other convertible geometry become breps, and
        /// rectangles become planar surfaces. Each kind stores an expanded box for fast culling.
        /// Returns null when nothing usable comes out.
        /// </summary>
        private static AttractorItem BuildAttractorItem(object attractor, double radius, double strength, bool hasDirection, Vector3d direction, double tolerance)
        {
            object raw = ToRawGeometryObject(attractor);
            if (raw == null) return null;

            AttractorItem item = new AttractorItem();
            item.Radius = radius;
            item.RadiusSquared = radius * radius;
            item.Strength = strength;
            // Sigma is one third of the radius, so the Gaussian has decayed to about 1% at the
            // radius, as traced in AddContribution.
            double sigma = radius / 3.0;
            if (sigma <= RhinoMath.ZeroTolerance) return null;

            item.Inv2SigmaSquared = 1.0 / (2.0 * sigma * sigma);
            item.HasDirection = false;
            item.Direction = Vector3d.Unset;

            // A direction that is too short is ignored here, so that item uses the local normal at
            // each point instead.
            if (hasDirection && !direction.IsTiny(1e-12))
            {
                direction.Unitize();
                item.HasDirection = true;
                item.Direction = direction;
            }

            if (raw is Point3d)
            {
                item.Kind = AttractorKind.Point;
                item.Point = (Point3d)raw;
                item.ExpandedBBox = ExpandBBox(new BoundingBox(item.Point, item.Point), radius);
                return item;
            }

            Point pt = raw as Point;
            if (pt != null)
            {
                item.Kind = AttractorKind.Point;
                item.Point = pt.Location;
                item.ExpandedBBox = ExpandBBox(new BoundingBox(item.Point, item.Point), radius);
                return item;
            }

            // Curves are copied so the item keeps its own geometry apart from the input.
            Curve curve = raw as Curve;
            if (curve != null && curve.IsValid)
            {
                Curve dup = curve.DuplicateCurve();
                if (dup == null || !dup.IsValid) return null;

                BoundingBox cbox = dup.GetBoundingBox(true);
                if (!cbox.IsValid) return null;

                item.Kind = AttractorKind.Curve;
                item.Curve = dup;
                item.ExpandedBBox = ExpandBBox(cbox, radius);
                return item;
            }

            if (raw is Rectangle3d)
            {
                Surface srf = SurfaceFromRectangle((Rectangle3d)raw, tolerance);
                if (srf != null && srf.IsValid)
                {
                    BoundingBox box = srf.GetBoundingBox(true);
                    if (!box.IsValid) return null;
                    item.Kind = AttractorKind.SurfaceLike;
                    item.SurfaceLike = srf;
                    item.ExpandedBBox = ExpandBBox(box, radius);
                    return item;
                }
            }

            if (raw is Box)
            {
                Box b = (Box)raw;
                if (b.IsValid)
                {
                    Brep brep = b.ToBrep();
                    if (brep != null && brep.IsValid)
                    {
                        BoundingBox box = brep.GetBoundingBox(true);
                        if (!box.IsValid) return null;
                        item.Kind = AttractorKind.SurfaceLike;
                        item.SurfaceLike = brep;
                        item.ExpandedBBox = ExpandBBox(box, radius);
                        return item;
                    }
                }
            }

            Surface srfRaw = raw as Surface;
            // Extrusions are excluded here so they reach the Extrusion branch below and are
            // measured as full breps.
            if (srfRaw != null && srfRaw.IsValid && !(srfRaw is Extrusion))
            {
                BoundingBox box = srfRaw.GetBoundingBox(true);
                if (!box.IsValid) return null;
                item.Kind = AttractorKind.SurfaceLike;
                item.SurfaceLike = srfRaw;
                item.ExpandedBBox = ExpandBBox(box, radius);
                return item;
            }

            BrepFace bf = raw as BrepFace;
            if (bf != null && bf.IsValid)
            {
                BoundingBox box = bf.GetBoundingBox(true);
                if (!box.IsValid) return null;
                item.Kind = AttractorKind.SurfaceLike;
                item.SurfaceLike = bf;
                item.ExpandedBBox = ExpandBBox(box, radius);
                return item;
            }

            Brep br = raw as Brep;
            if (br != null && br.IsValid)
            {
                BoundingBox box = br.GetBoundingBox(true);
                if (!box.IsValid) return null;
                item.Kind = AttractorKind.SurfaceLike;
                item.SurfaceLike = br;
                item.ExpandedBBox = ExpandBBox(box, radius);
                return item;
            }

            Mesh mesh = raw as Mesh;
            if (mesh != null && mesh.IsValid)
            {
                BoundingBox box = mesh.GetBoundingBox(true);
                if (!box.IsValid) return null;
                item.Kind = AttractorKind.SurfaceLike;
                item.SurfaceLike = mesh;
                item.ExpandedBBox = ExpandBBox(box, radius);
                return item;
            }

            Extrusion extr = raw as Extrusion;
            if (extr != null)
            {
                Brep ebr = null;
                try { ebr = extr.ToBrep(); } catch { ebr = null; }

                if (ebr != null && ebr.IsValid)
                {
                    BoundingBox box = ebr.GetBoundingBox(true);
                    if (!box.IsValid) return null;
                    item.Kind = AttractorKind.SurfaceLike;
                    item.SurfaceLike = ebr;
                    item.ExpandedBBox = ExpandBBox(box, radius);
                    return item;
                }
            }

            SubD subd = raw as SubD;
            if (subd != null)
            {
                Brep sbr = null;
                try
                {
                    // Default conversion options are tried first. If they throw, the call without
                    // options is used.
                    sbr = subd.ToBrep(SubDToBrepOptions.Default);
                }
                catch
                {
                    try { sbr = subd.ToBrep(); } catch { sbr = null; }
                }

                if (sbr != null && sbr.IsValid)
                {
                    BoundingBox box = sbr.GetBoundingBox(true);
                    if (!box.IsValid) return null;
                    item.Kind = AttractorKind.SurfaceLike;
                    item.SurfaceLike = sbr;
                    item.ExpandedBBox = ExpandBBox(box, radius);
                    return item;
                }
            }

            // Last resort for any other geometry that Brep.TryConvertBrep can turn into a brep.
            // Anything else is rejected with null.
            GeometryBase geom = raw as GeometryBase;
            if (geom != null)
            {
                Brep converted = null;
                try
                {
                    converted = Brep.TryConvertBrep(geom);
                }
                catch
                {
                    converted = null;
                }

                if (converted != null && converted.IsValid)
                {
                    BoundingBox box = converted.GetBoundingBox(true);
                    if (!box.IsValid) return null;
                    item.Kind = AttractorKind.SurfaceLike;
                    item.SurfaceLike = converted;
                    item.ExpandedBBox = ExpandBBox(box, radius);
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Broadcast rule shared by radius and strength: an empty list gives the default and a
        /// single value applies to all. Longer lists are read by index and repeat their last value.
        /// For example, radii [10, 30] for three attractors give 10, 30, 30.
        /// </summary>
        private static double PickDouble(List<double> values, int index, double defaultValue)
        {
            if (values == null || values.Count == 0) return defaultValue;
            if (values.Count == 1) return values[0];
            if (index < values.Count) return values[index];
            return values[values.Count - 1];
        }

        /// <summary>
        /// Same broadcast rule as PickDouble, but invalid or zero-length vectors report false so
        /// the caller falls back to the normal. The returned vector is unitized.
        /// </summary>
        private static bool PickDirection(List<Vector3d> directions, int index, out Vector3d direction)
        {
            direction = Vector3d.Unset;

            if (directions == null || directions.Count == 0) return false;

            if (directions.Count == 1)
                direction = directions[0];
            else if (index < directions.Count)
                direction = directions[index];
            else
                direction = directions[directions.Count - 1];

            if (!direction.IsValid || direction.IsTiny(1e-12)) return false;

            direction.Unitize();
            return true;
        }

        /// <summary>
        /// Recursively flattens nested collections into single attractor values. Geometry-like
        /// values are added whole even though some of them enumerate, and strings are never split
        /// into characters.
        /// </summary>
        private static void FlattenAttractorInput(object value, List<object> output)
        {
            if (value == null) return;

            object unwrapped = UnwrapGH(value);
            if (unwrapped == null) return;

            if (IsAtomicGeometryLike(unwrapped))
            {
                output.Add(unwrapped);
                return;
            }

            // A value that is neither geometry nor an enumerable is added as it is, and
            // BuildAttractorItem later rejects it if it cannot classify it.
            System.Collections.IEnumerable enumerable = unwrapped as System.Collections.IEnumerable;
            if (enumerable != null && !(unwrapped is string))
            {
                foreach (object inner in enumerable)
                    FlattenAttractorInput(inner, output);
                return;
            }

            output.Add(unwrapped);
        }

        /// <summary>
        /// Types treated as single items during flattening. Guid is included so a document
        /// reference stays one entry and is resolved later.
        /// </summary>
        private static bool IsAtomicGeometryLike(object value)
        {
            if (value == null) return false;
            if (value is Point3d) return true;
            if (value is Guid) return true;
            if (value is Rectangle3d) return true;
            if (value is Box) return true;
            if (value is GeometryBase) return true;
            if (value is BrepFace) return true;
            if (value is RhinoObject) return true;
            if (value is Grasshopper.Kernel.Types.IGH_Goo) return true;
            return false;
        }

        private static double DistanceSquared(Point3d a, Point3d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            double dz = a.Z - b.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Uses the active Rhino document's absolute tolerance, or 1e-3 when no document is open or
        /// the lookup throws.
        /// </summary>
        private static double DocTol()
        {
            try
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                if (doc != null)
                    return doc.ModelAbsoluteTolerance;
            }
            catch
            {
            }
            return 1e-3;
        }

        /// <summary>
        /// Unwraps Grasshopper containers and replaces a Rhino document object with a copy of its
        /// geometry, so later conversions never change the document.
        /// </summary>
        private static object ToRawGeometryObject(object value)
        {
            object unwrapped = UnwrapGH(value);

            RhinoObject ro = unwrapped as RhinoObject;
            if (ro != null && ro.Geometry != null)
                return ro.Geometry.Duplicate();

            return unwrapped;
        }

        /// <summary>
        /// Accepts a Guid or a string that parses as one and returns a copy of the matching
        /// object's geometry from the active document. Returns null when the value is not an id or
        /// no object has that id.
        /// </summary>
        private static object ResolveGuidToGeometry(object value)
        {
            if (value == null) return null;

            Guid id;

            if (value is Guid)
            {
                id = (Guid)value;
            }
            else
            {
                string s = value as string;
                if (s == null) return null;
                if (!Guid.TryParse(s, out id)) return null;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return null;

            RhinoObject ro = doc.Objects.FindId(id);
            if (ro == null || ro.Geometry == null) return null;

            return ro.Geometry.Duplicate();
        }

        /// <summary>
        /// Peels a GH_ObjectWrapper and then an IGH_Goo twice, which covers goo inside a wrapper
        /// and a wrapper inside goo. ScriptVariable errors are swallowed so the last unwrapped
        /// value is used. Ids are resolved to document geometry at the end.
        /// </summary>
        private static object UnwrapGH(object value)
        {
            if (value == null) return null;

            object v = value;

            Grasshopper.Kernel.Types.GH_ObjectWrapper wrapper = v as Grasshopper.Kernel.Types.GH_ObjectWrapper;
            if (wrapper != null)
                v = wrapper.Value;

            Grasshopper.Kernel.Types.IGH_Goo goo = v as Grasshopper.Kernel.Types.IGH_Goo;
            if (goo != null)
            {
                try
                {
                    object script = goo.ScriptVariable();
                    if (script != null) v = script;
                }
                catch
                {
                }
            }

            wrapper = v as Grasshopper.Kernel.Types.GH_ObjectWrapper;
            if (wrapper != null)
                v = wrapper.Value;

            goo = v as Grasshopper.Kernel.Types.IGH_Goo;
            if (goo != null)
            {
                try
                {
                    object script = goo.ScriptVariable();
                    if (script != null) v = script;
                }
                catch
                {
                }
            }

            object resolved = ResolveGuidToGeometry(v);
            // Any value that is not an id falls through unchanged, including ordinary strings.
            if (resolved != null) return resolved;

            return v;
        }

        /// <summary>
        /// Only a valid Mesh passes. Everything else returns null, so the caller tries the surface
        /// path.
        /// </summary>
        private static Mesh CoerceDirectMesh(object value)
        {
            Mesh mesh = ToRawGeometryObject(value) as Mesh;
            return (mesh != null && mesh.IsValid) ? mesh.DuplicateMesh() : null;
        }

        /// <summary>
        /// Reduces the base to one surface by testing conversions in a fixed order. Rectangle and
        /// closed curve give a planar surface, and a surface is used as is. A brep, box, extrusion,
        /// SubD or other convertible geometry gives its largest face. Returns null if none apply.
        /// </summary>
        private static Surface CoerceSurface(object value, double tolerance)
        {
            object v = ToRawGeometryObject(value);
            if (v == null) return null;

            if (v is Rectangle3d)
                return SurfaceFromRectangle((Rectangle3d)v, tolerance);

            if (v is Box)
            {
                Box b = (Box)v;
                if (b.IsValid)
                    return SurfaceFromBrepLargestFace(b.ToBrep(), tolerance);
            }

            Surface srf = v as Surface;
            if (srf != null && srf.IsValid && !(srf is Extrusion))
                return srf;

            BrepFace bf = v as BrepFace;
            if (bf != null && bf.IsValid)
                return bf.DuplicateSurface();

            Curve crv = v as Curve;
            // Only closed curves are accepted, and they must be planar for CreatePlanarBreps to
            // succeed.
            if (crv != null && crv.IsValid && crv.IsClosed)
                return SurfaceFromClosedCurve(crv, tolerance);

            Brep brep = v as Brep;
            if (brep != null && brep.IsValid)
                return SurfaceFromBrepLargestFace(brep, tolerance);

            Extrusion extr = v as Extrusion;
            if (extr != null)
            {
                Brep ebr = null;
                try { ebr = extr.ToBrep(); } catch { ebr = null; }
                if (ebr != null && ebr.IsValid)
                    return SurfaceFromBrepLargestFace(ebr, tolerance);
            }

            SubD subd = v as SubD;
            if (subd != null)
            {
                Brep sbr = null;
                try
                {
                    sbr = subd.ToBrep(SubDToBrepOptions.Default);
                }
                catch
                {
                    try { sbr = subd.ToBrep(); } catch { sbr = null; }
                }

                if (sbr != null && sbr.IsValid)
                    return SurfaceFromBrepLargestFace(sbr, tolerance);
            }

            GeometryBase geom = v as GeometryBase;
            if (geom != null)
            {
                Brep converted = null;
                try
                {
                    converted = Brep.TryConvertBrep(geom);
                }
                catch
                {
                    converted = null;
                }

                if (converted != null && converted.IsValid)
                    return SurfaceFromBrepLargestFace(converted, tolerance);
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the rectangle as a closed polyline with the first corner repeated at the end,
        /// then fills it through the planar-curve path.
        /// </summary>
        private static Surface SurfaceFromRectangle(Rectangle3d rectangle, double tolerance)
        {
            if (!rectangle.IsValid) return null;

            Polyline pl = new Polyline();
            pl.Add(rectangle.Corner(0));
            pl.Add(rectangle.Corner(1));
            pl.Add(rectangle.Corner(2));
            pl.Add(rectangle.Corner(3));
            pl.Add(rectangle.Corner(0));
            PolylineCurve crv = new PolylineCurve(pl);
            return SurfaceFromClosedCurve(crv, tolerance);
        }

        /// <summary>
        /// Only the first brep from CreatePlanarBreps is used, so a curve that yields several
        /// regions keeps just one.
        /// </summary>
        private static Surface SurfaceFromClosedCurve(Curve curve, double tolerance)
        {
            if (curve == null || !curve.IsValid || !curve.IsClosed) return null;

            Brep[] breps = null;
            try
            {
                breps = Brep.CreatePlanarBreps(curve, tolerance);
            }
            catch
            {
                breps = null;
            }

            if (breps == null || breps.Length == 0) return null;
            return SurfaceFromBrepLargestFace(breps[0], tolerance);
        }

        /// <summary>
        /// Returns the face with the largest area as a BrepFace, which keeps its trim so
        /// SolveSurfaceBase can drop outside cells. Faces whose area cannot be computed are
        /// skipped. If every area fails, face 0 is used. On ties the earlier face wins because the
        /// comparison is strict.
        /// </summary>
        private static Surface SurfaceFromBrepLargestFace(Brep brep, double tolerance)
        {
            if (brep == null || !brep.IsValid || brep.Faces == null || brep.Faces.Count == 0)
                return null;

            int bestIndex = 0;
            double bestArea = -1.0;

            for (int i = 0; i < brep.Faces.Count; i++)
            {
                AreaMassProperties amp = null;
                try
                {
                    amp = AreaMassProperties.Compute(brep.Faces[i]);
                }
                catch
                {
                    amp = null;
                }

                if (amp == null) continue;

                double area = amp.Area;
                if (area > bestArea)
                {
                    bestArea = area;
                    bestIndex = i;
                }
            }

            try
            {
                return brep.Faces[bestIndex];
            }
            catch
            {
                try
                {
                    return brep.Faces[bestIndex].ToNurbsSurface();
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Finds the closest point on a surface, face, brep or mesh. Brep and mesh searches are
        /// capped at maxDistance (unlimited when it is zero or less). Surface and face searches
        /// have no cap, and the caller checks distance afterwards.
        /// </summary>
        private static bool ClosestPointSurfaceLike(object geometry, Point3d point, double maxDistance, out Point3d closest)
        {
            closest = Point3d.Unset;
            if (geometry == null) return false;

            Surface srf = geometry as Surface;
            if (srf != null)
            {
                double u, v;
                if (!srf.ClosestPoint(point, out u, out v)) return false;
                closest = srf.PointAt(u, v);
                return closest.IsValid;
            }

            BrepFace bf = geometry as BrepFace;
            if (bf != null)
            {
                double u, v;
                if (!bf.ClosestPoint(point, out u, out v)) return false;
                closest = bf.PointAt(u, v);
                return closest.IsValid;
            }

            Brep br = geometry as Brep;
            if (br != null)
            {
                Point3d cp;
                ComponentIndex ci;
                double u, v;
                double maxD = (maxDistance > 0.0) ? maxDistance : double.MaxValue;

                Vector3d norm;

                if (!br.ClosestPoint(point, out cp, out ci, out u, out v, maxD, out norm))
                    return false;

                    closest = cp;
                    return closest.IsValid;
            }

            Mesh mesh = geometry as Mesh;
            if (mesh != null)
            {
                double maxD = (maxDistance > 0.0) ? maxDistance : double.MaxValue;
                MeshPoint mp = mesh.ClosestMeshPoint(point, maxD);
                if (mp == null) return false;
                closest = mp.Point;
                return closest.IsValid;
            }

            return false;
        }

        /// <summary>
        /// Grows the box by the radius on all six sides, so a point within the radius of the
        /// geometry always lies inside it.
        /// </summary>
        private static BoundingBox ExpandBBox(BoundingBox box, double radius)
        {
            Point3d min = new Point3d(box.Min.X - radius, box.Min.Y - radius, box.Min.Z - radius);
            Point3d max = new Point3d(box.Max.X + radius, box.Max.Y + radius, box.Max.Z + radius);
            return new BoundingBox(min, max);
        }

        /// <summary>
        /// Squared distance from a point to an axis-aligned box, or 0 inside it. Each axis adds
        /// only the gap past the nearer face, so a point 3 past Max.X and 4 below Min.Y gives 9+16
        /// = 25.
        /// </summary>
        private static double Dist2PointBBox(Point3d point, BoundingBox box)
        {
            double dx = 0.0;
            if (point.X < box.Min.X) dx = box.Min.X - point.X;
            else if (point.X > box.Max.X) dx = point.X - box.Max.X;

            double dy = 0.0;
            if (point.Y < box.Min.Y) dy = box.Min.Y - point.Y;
            else if (point.Y > box.Max.Y) dy = point.Y - box.Max.Y;

            double dz = 0.0;
            if (point.Z < box.Min.Z) dz = box.Min.Z - point.Z;
            else if (point.Z > box.Max.Z) dz = point.Z - box.Max.Z;

            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Adds every grid point as a vertex and one quad per cell that is not flagged outside. The
        /// points array must hold exactly uCount×vCount entries, or the result is null.
        /// </summary>
        private static Mesh MeshFromPointGrid(Point3d[] points, int uCount, int vCount, bool[] outside)
        {
            if (points == null || points.Length != uCount * vCount) return null;

            Mesh mesh = new Mesh();

            for (int i = 0; i < points.Length; i++)
                mesh.Vertices.Add(points[i]);

            for (int j = 0; j < vCount - 1; j++)
            {
                int row0 = j * uCount;
                int row1 = (j + 1) * uCount;

                for (int i = 0; i < uCount - 1; i++)
                {
                    if (outside[j * (uCount - 1) + i]) continue;

                    // Quad corners go around the cell. With uCount = 3, cell (i=1, j=0) uses
                    // vertices 1, 2, 5, 4.
                    int a = row0 + i;
                    int b = row0 + i + 1;
                    int c = row1 + i + 1;
                    int d = row1 + i;

                    mesh.Faces.AddFace(a, b, c, d);
                }
            }

            try
            {
                mesh.Normals.ComputeNormals();
                mesh.UnifyNormals();
            }
            catch
            {
            }

            // Compact removes vertices left unused by skipped outside cells.
            mesh.Compact();
            return mesh;
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return IconLoader.Load(GetType());
            }
        }

        /// <summary>
        /// Fixed identifier that Grasshopper uses to match saved definitions to this component;
        /// changing it breaks existing files.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("8D6F121B-D83C-4A21-A663-91D1998D4C71"); }
        }

        /// <summary>
        /// Decides how ComputeMoveVector measures distance: points through the RTree, curves
        /// through closest point, and everything else through ClosestPointSurfaceLike.
        /// </summary>
        private enum AttractorKind
        {
            Point = 0,
            Curve = 1,
            SurfaceLike = 2
        }

        /// <summary>
        /// One prepared attractor. Only the geometry field that matches Kind is filled. Radius,
        /// RadiusSquared and Inv2SigmaSquared come from the same radius, and Direction is unit
        /// length whenever HasDirection is true.
        /// </summary>
        private class AttractorItem
        {
            public AttractorKind Kind;
            public Point3d Point;
            public Curve Curve;
            public object SurfaceLike;
            public BoundingBox ExpandedBBox;

            public double Radius;
            public double RadiusSquared;
            public double Inv2SigmaSquared;
            public double Strength;

            public bool HasDirection;
            public Vector3d Direction;

            public AttractorItem()
            {
            }
        }

        /// <summary>
        /// Shared input for every deformation call. Items holds the prepared attractors, and
        /// PointTree ids index into Items. MaxRadius is the largest item radius. DoDeform becomes
        /// true only once at least one item exists.
        /// </summary>
        private class AttractorData
        {
            public bool DoDeform;
            public double MaxRadius;
            public RTree PointTree;
            public List<AttractorItem> Items;

            public AttractorData()
            {
                DoDeform = false;
                MaxRadius = 0.0;
                PointTree = null;
                Items = new List<AttractorItem>();
            }
        }
    }
}

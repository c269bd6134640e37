/*
 * Offsets surface geometry in a Grasshopper component. Input of any supported kind is split into
 * one Brep per face, and each face is offset on its own. Results go back into the output tree
 * under the branch path their source item came from. SolveInstance hands the inputs to Run, which
 * gathers OffsetWorkItem records through CollectSingleFaceBreps and runs ProcessOffset for each
 * item, in parallel for larger batches, then adds the results in item order. When a direct solid
 * offset fails, a solid is built by lofting straight walls between matched boundary loops of two
 * faces and joining the pieces.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace CncPath
{
    /// <summary>
    /// The single output tree uses the input tree's paths. A branch can hold several Breps for one
    /// input item, because multi-face items are split and both-side offsets add two results per
    /// face.
    /// </summary>
    public class OffsetSurface : GH_Component
    {
        /// <summary>
        /// Registers the component under the CNC.Path tab in the Tools group.
        /// </summary>
        public OffsetSurface() : base("OffsetSurface", "OffsSrf", "Fast offset for surfaces, Brep faces, Breps and extrusions with optional solid output.", "CNC.Path", "Tools")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Tree access keeps the input's branch structure, which Run reuses for the output
            // paths. The generic type lets surfaces, faces, Breps, extrusions, document objects
            // and ids all arrive through one input.
            p.AddGenericParameter("Geometry", "G", "Surface, BrepFace, Brep, Extrusion, RhinoObject, Guid, list or tree.", GH_ParamAccess.tree);
            // Only the magnitude is used, because Run takes the absolute value. Direction is
            // controlled solely by FlipDirection.
            p.AddNumberParameter("OffsetDistance", "D", "Offset distance.", GH_ParamAccess.item, 1.0);
            p.AddBooleanParameter("FlipDirection", "F", "Flip offset direction.", GH_ParamAccess.item, false);
            // When set, ProcessOffset first asks RhinoCommon for a closed result. If that fails,
            // it lofts walls between the source and offset faces and joins them.
            p.AddBooleanParameter("MakeSolid", "S", "Create solid between source and offset.", GH_ParamAccess.item, false);
            // With MakeSolid off this gives two separate offsets per face; with it on, a single
            // slab reaching to both sides.
            p.AddBooleanParameter("BothSides", "B", "Offset both sides.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBrepParameter("OffsetGeometry", "O", "Offset Brep geometry.", GH_ParamAccess.tree);
        }

        /// <summary>
        /// If reading the tree fails, the method returns and the output is left unset. Failed reads
        /// of the other inputs keep the defaults set just above.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<IGH_Goo> geometry = null;
            double offsetDistance = 1.0;
            bool flipDirection = false;
            bool makeSolid = false;
            bool bothSides = false;

            if (!DA.GetDataTree(0, out geometry))
                return;

            DA.GetData(1, ref offsetDistance);
            DA.GetData(2, ref flipDirection);
            DA.GetData(3, ref makeSolid);
            DA.GetData(4, ref bothSides);

            DataTree<Brep> result = Run(geometry, offsetDistance, flipDirection, makeSolid, bothSides);
            DA.SetDataTree(0, result);
        }

        /// <summary>
        /// Pairs a single-face Brep with the branch path of the input item it came from, so results
        /// can be put back in that branch even when they are computed out of order in parallel.
        /// </summary>
        private class OffsetWorkItem
        {
            public GH_Path Path;
            public Brep FaceBrep;

            public OffsetWorkItem(GH_Path path, Brep faceBrep)
            {
                Path = path;
                FaceBrep = faceBrep;
            }
        }

        /// <summary>
        /// Returns an empty tree when there is no input or no usable face. Otherwise each valid
        /// result Brep is added under its source path, in the order the items were gathered.
        /// </summary>
        private static DataTree<Brep> Run(
            GH_Structure<IGH_Goo> geometry,
            double offsetDistance,
            bool flipDirection,
            bool makeSolid,
            bool bothSides)
        {
            DataTree<Brep> tree = new DataTree<Brep>();

            // Falls back to 0.001 when no document is open or the model tolerance is effectively
            // zero, so the offset and join calls always get a positive tolerance.
            double tolerance = 0.001;

            if (RhinoDoc.ActiveDoc != null)
                tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            if (tolerance <= RhinoMath.ZeroTolerance)
                tolerance = 0.001;

            if (geometry == null || geometry.PathCount == 0)
                return tree;

            // Example: D = -2 with F false gives distance 2 and sign +1 later on, so the offset
            // goes the same way as for D = 2.
            double distance = Math.Abs(offsetDistance);

            List<OffsetWorkItem> workItems = new List<OffsetWorkItem>();

            for (int b = 0; b < geometry.PathCount; b++)
            {
                GH_Path path = geometry.get_Path(b);
                IList branch = geometry.get_Branch(path);

                if (branch == null)
                    continue;

                for (int i = 0; i < branch.Count; i++)
                {
                    // Each input item is expanded into one Brep per face. A three-face Brep item
                    // produces three work items that share the same path.
                    List<Brep> faceBreps = new List<Brep>();

                    CollectSingleFaceBreps(branch[i], faceBreps, 0);

                    for (int f = 0; f < faceBreps.Count; f++)
                    {
                        Brep faceBrep = faceBreps[f];

                        if (faceBrep == null || faceBrep.Faces == null || faceBrep.Faces.Count == 0)
                            continue;

                        workItems.Add(new OffsetWorkItem(path, faceBrep));
                    }
                }
            }

            if (workItems.Count == 0)
                return tree;

            // One slot per work item. Each parallel iteration writes only its own index, so no
            // locking is needed, and the final loop can read the results in item order.
            List<Brep>[] results = new List<Brep>[workItems.Count];

            // Parallel runs are used only for more than eight faces on machines with more than two
            // cores. For example, 9 faces on 4 cores run on at most 3 threads, leaving one core
            // free.
            bool useParallel =
                workItems.Count > 8 &&
                Environment.ProcessorCount > 2;

            // A zero distance skips offsetting entirely and returns cleaned copies of the source
            // faces, ignoring MakeSolid and BothSides.
            if (distance <= RhinoMath.ZeroTolerance)
            {
                for (int i = 0; i < workItems.Count; i++)
                {
                    results[i] = new List<Brep>();

                    Brep dup = workItems[i].FaceBrep.DuplicateBrep();

                    if (dup != null)
                    {
                        CleanFast(dup);
                        results[i].Add(dup);
                    }
                }
            }
            else if (useParallel)
            {
                ParallelOptions options = new ParallelOptions();
                options.MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1);

                Parallel.For(0, workItems.Count, options, delegate(int i)
                {
                    results[i] = ProcessOffset(
                        workItems[i].FaceBrep,
                        distance,
                        flipDirection,
                        makeSolid,
                        bothSides,
                        tolerance
                    );
                });
            }
            else
            {
                for (int i = 0; i < workItems.Count; i++)
                {
                    results[i] = ProcessOffset(
                        workItems[i].FaceBrep,
                        distance,
                        flipDirection,
                        makeSolid,
                        bothSides,
                        tolerance
                    );
                }
            }

            // Null Breps and Breps that are invalid after cleaning are dropped without a message,
            // so a face whose offset failed simply contributes nothing to its branch.
            for (int i = 0; i < workItems.Count; i++)
            {
                if (results[i] == null)
                    continue;

                for (int q = 0; q < results[i].Count; q++)
                {
                    Brep brep = results[i][q];

                    if (brep == null)
                        continue;

                    CleanFast(brep);

                    if (brep.IsValid)
                        tree.Add(brep, workItems[i].Path);
                }
            }

            return tree;
        }

        /// <summary>
        /// Produces zero, one or two Breps for one single-face Brep. offsetDistance arrives as a
        /// magnitude, and the sign of +1 or -1 from FlipDirection is applied here.
        /// </summary>
        private static List<Brep> ProcessOffset(
            Brep sourceFaceBrep,
            double offsetDistance,
            bool flipDirection,
            bool makeSolid,
            bool bothSides,
            double tolerance)
        {
            List<Brep> result = new List<Brep>();

            if (sourceFaceBrep == null || sourceFaceBrep.Faces == null || sourceFaceBrep.Faces.Count == 0)
                return result;

            double sign = flipDirection ? -1.0 : 1.0;

            if (!bothSides)
            {
                double dist = offsetDistance * sign;

                // First tries RhinoCommon's one-sided offset, which can also build the solid
                // directly. The manual solid path below is taken only if this fails.
                Brep offBrep = OffsetSingleFace(sourceFaceBrep, dist, tolerance, false, makeSolid);

                if (offBrep != null && offBrep.IsValid)
                {
                    CleanFast(offBrep);
                    result.Add(offBrep);
                    return result;
                }

                // Without a solid there is nothing else to try, because the call above already
                // went through the plain-surface fallback in OffsetSingleFace.
                if (!makeSolid)
                    return result;

                Brep original = sourceFaceBrep.DuplicateBrep();
                // Retried without a solid, so that the plain-surface fallback can still produce an
                // offset face to build walls against.
                Brep offSingle = OffsetSingleFace(sourceFaceBrep, dist, tolerance, false, false);

                if (original == null || offSingle == null)
                    return result;

                // For a positive distance the offset lies on the normal side, so the source's
                // normal points into the slab and the source is flipped. For a negative distance
                // the offset's normal points back toward the source, so the offset is flipped
                // instead.
                if (dist > 0.0)
                    original.Flip();
                else
                    offSingle.Flip();

                result.AddRange(CreateSolidFromTwoFaces(original, offSingle, tolerance));
                return result;
            }
            else
            {
                // Example: D = 3 with F true gives positiveDist -3 and negativeDist +3. The names
                // only mark opposite sides, not the signs of the values.
                double positiveDist = offsetDistance * sign;
                double negativeDist = -offsetDistance * sign;

                if (!makeSolid)
                {
                    Brep offset1 = OffsetSingleFace(sourceFaceBrep, positiveDist, tolerance, false, false);
                    Brep offset2 = OffsetSingleFace(sourceFaceBrep, negativeDist, tolerance, false, false);

                    if (offset1 != null && offset1.IsValid)
                    {
                        CleanFast(offset1);
                        result.Add(offset1);
                    }

                    if (offset2 != null && offset2.IsValid)
                    {
                        CleanFast(offset2);
                        result.Add(offset2);
                    }

                    return result;
                }

                // Passing true for both flags asks RhinoCommon for one slab reaching
                // offsetDistance to each side of the face.
                Brep solidOffset = OffsetSingleFace(sourceFaceBrep, offsetDistance * sign, tolerance, true, true);

                if (solidOffset != null && solidOffset.IsValid)
                {
                    CleanFast(solidOffset);
                    result.Add(solidOffset);
                    return result;
                }

                // Fallback that builds the slab by hand from two separate offsets, one on each
                // side of the source.
                Brep face1 = OffsetSingleFace(sourceFaceBrep, positiveDist, tolerance, false, false);
                Brep face2 = OffsetSingleFace(sourceFaceBrep, negativeDist, tolerance, false, false);

                if (face1 == null || face2 == null)
                    return result;

                // The face on the negative side has its normal pointing toward the other face, so
                // it is flipped. This leaves both faces facing outward before the walls are
                // joined.
                if (positiveDist < 0.0)
                    face1.Flip();

                if (negativeDist < 0.0)
                    face2.Flip();

                result.AddRange(CreateSolidFromTwoFaces(face1, face2, tolerance));
                return result;
            }
        }

        /// <summary>
        /// Offsets face 0 of a copy of faceBrep, so the caller's Brep stays unchanged. Returns null
        /// when nothing usable could be produced.
        /// </summary>
        private static Brep OffsetSingleFace(
            Brep faceBrep,
            double offsetDistance,
            double tolerance,
            bool bothSides,
            bool makeSolid)
        {
            if (faceBrep == null || faceBrep.Faces == null || faceBrep.Faces.Count == 0)
                return null;

            Brep copy = faceBrep.DuplicateBrep();

            if (copy == null || copy.Faces == null || copy.Faces.Count == 0)
                return null;

            BrepFace face = copy.Faces[0];

            Brep offset = null;

            try
            {
                // Any exception from the RhinoCommon call is treated the same as a null result.
                offset = Brep.CreateFromOffsetFace(
                    face,
                    offsetDistance,
                    tolerance,
                    bothSides,
                    makeSolid
                );
            }
            catch
            {
                offset = null;
            }

            // A result counts only if it is valid and has faces; otherwise the plain-surface
            // fallback is considered.
            if (offset != null && offset.IsValid && offset.Faces.Count > 0)
            {
                CleanFast(offset);
                return offset;
            }

            // The surface fallback gives only an open offset face, so it cannot satisfy a solid or
            // both-sides request; null is returned instead.
            if (makeSolid || bothSides)
                return null;

            Surface srf = null;

            try
            {
                // The fallback offsets the face's underlying untrimmed surface, so trims on the
                // source face are not carried over to this result.
                srf = face.DuplicateSurface();
            }
            catch
            {
                srf = null;
            }

            if (srf == null)
                return null;

            Surface offsetSrf = null;

            try
            {
                offsetSrf = srf.Offset(offsetDistance, tolerance);
            }
            catch
            {
                offsetSrf = null;
            }

            if (offsetSrf == null)
                return null;

            Brep fallback = null;

            try
            {
                fallback = offsetSrf.ToBrep();
            }
            catch
            {
                fallback = null;
            }

            if (fallback != null)
                CleanFast(fallback);

            return fallback;
        }

        /// <summary>
        /// Encloses the volume between two faces by joining them with lofted wall strips within
        /// tolerance. If the join throws or yields nothing, the separate valid pieces are returned
        /// instead, so the caller may get open parts rather than one solid.
        /// </summary>
        private static List<Brep> CreateSolidFromTwoFaces(Brep faceA, Brep faceB, double tolerance)
        {
            List<Brep> result = new List<Brep>();

            if (faceA == null || faceB == null)
                return result;

            List<Brep> parts = new List<Brep>();
            parts.Add(faceA);
            parts.Add(faceB);

            List<Brep> walls = CreateWalls(faceA, faceB, tolerance);

            for (int i = 0; i < walls.Count; i++)
            {
                if (walls[i] != null)
                    parts.Add(walls[i]);
            }

            Brep[] joined = null;

            try
            {
                joined = Brep.JoinBreps(parts, tolerance);
            }
            catch
            {
                joined = null;
            }

            // A join can leave several Breps where gaps exceed tolerance; each valid one is
            // returned.
            if (joined != null && joined.Length > 0)
            {
                for (int i = 0; i < joined.Length; i++)
                {
                    if (joined[i] == null)
                        continue;

                    CleanFast(joined[i]);

                    if (joined[i].IsValid)
                        result.Add(joined[i]);
                }

                return result;
            }

            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i] == null)
                    continue;

                CleanFast(parts[i]);
                if (parts[i].IsValid)
                    result.Add(parts[i]);
            }

            return result;
        }

        /// <summary>
        /// Lofts one straight ruled wall between each boundary loop of faceA and its best match on
        /// faceB. Loops left without a match get no wall.
        /// </summary>
        private static List<Brep> CreateWalls(Brep faceA, Brep faceB, double tolerance)
        {
            List<Brep> walls = new List<Brep>();

            List<Curve> boundariesA = GetBoundaryCurves(faceA, tolerance);
            List<Curve> boundariesB = GetBoundaryCurves(faceB, tolerance);

            if (boundariesA.Count == 0 || boundariesB.Count == 0)
                return walls;

            // Marks loops of faceB that are already paired, so each is used at most once. When A
            // has more loops than B, the extras find no match and are skipped.
            bool[] used = new bool[boundariesB.Count];

            for (int i = 0; i < boundariesA.Count; i++)
            {
                int matchIndex = FindMatchingBoundary(
                    boundariesA[i],
                    boundariesB,
                    used
                );

                if (matchIndex < 0)
                    continue;

                used[matchIndex] = true;

                // The duplicates are aligned, so the curves in the boundary lists keep their
                // original seams and directions.
                Curve a = boundariesA[i].DuplicateCurve();
                Curve b = boundariesB[matchIndex].DuplicateCurve();

                if (a == null || b == null)
                    continue;

                AlignCurves(a, b);

                Brep[] loft = null;

                try
                {
                    // A straight loft through two curves gives a ruled surface between them. Unset
                    // start and end points mean no point ends, and false keeps the loft open.
                    loft = Brep.CreateFromLoft(
                        new Curve[] { a, b },
                        Point3d.Unset,
                        Point3d.Unset,
                        LoftType.Straight,
                        false
                    );
                }
                catch
                {
                    loft = null;
                }

                if (loft == null)
                    continue;

                for (int q = 0; q < loft.Length; q++)
                {
                    if (loft[q] == null)
                        continue;

                    CleanFast(loft[q]);
                    walls.Add(loft[q]);
                }
            }

            return walls;
        }

        /// <summary>
        /// Returns the Brep's naked edges, both outer and inner, joined into loops within
        /// tolerance, or the unjoined edges when joining yields nothing. A trimmed face with one
        /// hole usually gives two curves: the outer loop and the hole.
        /// </summary>
        private static List<Curve> GetBoundaryCurves(Brep brep, double tolerance)
        {
            List<Curve> result = new List<Curve>();

            if (brep == null)
                return result;

            Curve[] nakedEdges = null;

            try
            {
                nakedEdges = brep.DuplicateNakedEdgeCurves(true, true);
            }
            catch
            {
                nakedEdges = null;
            }

            if (nakedEdges == null || nakedEdges.Length == 0)
                return result;

            Curve[] joined = null;

            try
            {
                joined = Curve.JoinCurves(nakedEdges, tolerance);
            }
            catch
            {
                joined = null;
            }

            if (joined != null && joined.Length > 0)
            {
                for (int i = 0; i < joined.Length; i++)
                {
                    if (joined[i] != null && joined[i].IsValid)
                        result.Add(joined[i]);
                }

                return result;
            }

            for (int i = 0; i < nakedEdges.Length; i++)
            {
                if (nakedEdges[i] != null && nakedEdges[i].IsValid)
                    result.Add(nakedEdges[i]);
            }

            return result;
        }

        /// <summary>
        /// Greedy nearest match, scored by the distance between bounding-box centers plus 5% of the
        /// length difference. Example: centers 2.0 apart with lengths 40 and 30 score 2.0 + 10 *
        /// 0.05 = 2.5. Returns -1 when every candidate is used or null.
        /// </summary>
        private static int FindMatchingBoundary(
            Curve boundaryA,
            List<Curve> boundariesB,
            bool[] used)
        {
            if (boundaryA == null)
                return -1;

            // Accurate bounding boxes are requested, so centers are comparable between curves.
            Point3d centerA = boundaryA.GetBoundingBox(true).Center;
            double lengthA = SafeLength(boundaryA);

            int bestIndex = -1;
            double bestScore = double.MaxValue;

            for (int i = 0; i < boundariesB.Count; i++)
            {
                if (used[i] || boundariesB[i] == null)
                    continue;

                Point3d centerB = boundariesB[i].GetBoundingBox(true).Center;
                double lengthB = SafeLength(boundariesB[i]);

                double dist = centerA.DistanceTo(centerB);
                double lenDiff = Math.Abs(lengthA - lengthB) * 0.05;
                double score = dist + lenDiff;

                if (score < bestScore)
                {
                    bestScore = score;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// A null curve or a failing length computation counts as zero length, which only affects
        /// the length term of the matching score.
        /// </summary>
        private static double SafeLength(Curve c)
        {
            if (c == null)
                return 0.0;

            try
            {
                return c.GetLength();
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Adjusts b in place so its start point and direction match a, keeping the loft between
        /// them from twisting.
        /// </summary>
        private static void AlignCurves(Curve a, Curve b)
        {
            if (a == null || b == null)
                return;

            if (a.IsClosed && b.IsClosed)
            {
                // For closed loops, b's seam is moved to the point nearest a's start. If the
                // tangents at the two starts point opposite ways (negative dot product), b is
                // reversed and its seam is set again.
                double tb;
                if (b.ClosestPoint(a.PointAtStart, out tb))
                    b.ChangeClosedCurveSeam(tb);

                Vector3d ta = a.TangentAtStart;
                Vector3d tbv = b.TangentAtStart;

                if (ta.IsValid && tbv.IsValid && ta * tbv < 0.0)
                {
                    b.Reverse();

                    if (b.ClosestPoint(a.PointAtStart, out tb))
                        b.ChangeClosedCurveSeam(tb);
                }

                return;
            }

            // Open curves are compared by summed endpoint distances. Example: a runs from (0,0,0)
            // to (10,0,0) and b from (10,0,5) to (0,0,5). Direct is about 11.18 + 11.18 = 22.36
            // and flipped is 5 + 5 = 10, so b is reversed.
            double direct =
                a.PointAtStart.DistanceTo(b.PointAtStart) +
                a.PointAtEnd.DistanceTo(b.PointAtEnd);

            double flipped =
                a.PointAtStart.DistanceTo(b.PointAtEnd) +
                a.PointAtEnd.DistanceTo(b.PointAtStart);

            if (flipped < direct)
                b.Reverse();
        }

        /// <summary>
        /// Recursively turns one input item into single-face Breps appended to faceBreps. Types are
        /// tried in this order: document objects, ids looked up in the active document, Brep faces,
        /// Breps, surfaces, extrusions, goo cast to geometry, then any non-string enumerable whose
        /// children are handled the same way.
        /// </summary>
        private static void CollectSingleFaceBreps(object input, List<Brep> faceBreps, int depth)
        {
            if (input == null || faceBreps == null)
                return;

            // The depth cap stops runaway recursion through nested lists or geometry that keeps
            // resolving to itself; anything deeper than 32 levels is dropped.
            if (depth > 32)
                return;

            object item = Unwrap(input);

            if (item == null)
                return;

            RhinoObject rhinoObject = item as RhinoObject;
            if (rhinoObject != null)
            {
                if (rhinoObject.Geometry != null)
                    CollectSingleFaceBreps(rhinoObject.Geometry, faceBreps, depth + 1);
                return;
            }

            Guid guid = Guid.Empty;

            if (item is Guid)
                guid = (Guid)item;

            if (guid != Guid.Empty)
            {
                // Ids are resolved only against the active document. Without a document, or if no
                // object has the id, the item adds nothing.
                if (RhinoDoc.ActiveDoc != null)
                {
                    RhinoObject obj = RhinoDoc.ActiveDoc.Objects.FindId(guid);

                    if (obj != null && obj.Geometry != null)
                        CollectSingleFaceBreps(obj.Geometry, faceBreps, depth + 1);
                }

                return;
            }

            BrepFace bf = item as BrepFace;
            if (bf != null)
            {
                Brep one = null;

                try
                {
                    // DuplicateFace(false) copies just this face, without its meshes.
                    one = bf.DuplicateFace(false);
                }
                catch
                {
                    one = null;
                }

                AddBrepFacesAsSingleBreps(one, faceBreps);
                return;
            }

            Brep brep = item as Brep;
            if (brep != null)
            {
                AddBrepFacesAsSingleBreps(brep, faceBreps);
                return;
            }

            Surface surface = item as Surface;
            if (surface != null)
            {
                Brep b = null;

                try
                {
                    // A surface converts to a one-face Brep, so AddBrepFacesAsSingleBreps simply
                    // copies it.
                    b = surface.ToBrep();
                }
                catch
                {
                    b = null;
                }

                AddBrepFacesAsSingleBreps(b, faceBreps);
                return;
            }

            Extrusion extrusion = item as Extrusion;
            if (extrusion != null)
            {
                Brep b = null;

                try
                {
                    // An extrusion can convert to a multi-face Brep, for example sides plus caps,
                    // which is then split into one Brep per face.
                    b = extrusion.ToBrep();
                }
                catch
                {
                    b = null;
                }

                AddBrepFacesAsSingleBreps(b, faceBreps);
                return;
            }

            // Goo that Unwrap could not reduce is tried as a Brep, then as a Surface, an Extrusion
            // and any GeometryBase. The last three recurse so they pass through the type checks
            // above.
            IGH_Goo goo = item as IGH_Goo;
            if (goo != null)
            {
                Brep gooBrep = null;
                if (goo.CastTo(out gooBrep) && gooBrep != null)
                {
                    AddBrepFacesAsSingleBreps(gooBrep, faceBreps);
                    return;
                }

                Surface gooSurface = null;
                if (goo.CastTo(out gooSurface) && gooSurface != null)
                {
                    CollectSingleFaceBreps(gooSurface, faceBreps, depth + 1);
                    return;
                }

                Extrusion gooExtrusion = null;
                if (goo.CastTo(out gooExtrusion) && gooExtrusion != null)
                {
                    CollectSingleFaceBreps(gooExtrusion, faceBreps, depth + 1);
                    return;
                }

                GeometryBase gooGeometry = null;
                if (goo.CastTo(out gooGeometry) && gooGeometry != null)
                {
                    CollectSingleFaceBreps(gooGeometry, faceBreps, depth + 1);
                    return;
                }
            }

            IEnumerable enumerable = item as IEnumerable;
            // Strings are excluded because they would enumerate as single characters.
            if (enumerable != null && !(item is string))
            {
                foreach (object child in enumerable)
                    CollectSingleFaceBreps(child, faceBreps, depth + 1);
            }
        }

        /// <summary>
        /// A one-face Brep is copied whole. A multi-face Brep is split with DuplicateFace into one
        /// new Brep per face, and faces that fail to duplicate are skipped.
        /// </summary>
        private static void AddBrepFacesAsSingleBreps(Brep brep, List<Brep> faceBreps)
        {
            if (brep == null || brep.Faces == null || brep.Faces.Count == 0 || faceBreps == null)
                return;

            if (brep.Faces.Count == 1)
            {
                Brep dup = brep.DuplicateBrep();

                if (dup != null && dup.Faces.Count > 0)
                    faceBreps.Add(dup);

                return;
            }

            for (int i = 0; i < brep.Faces.Count; i++)
            {
                Brep oneFace = null;

                try
                {
                    oneFace = brep.Faces[i].DuplicateFace(false);
                }
                catch
                {
                    oneFace = null;
                }

                if (oneFace != null && oneFace.Faces.Count > 0)
                    faceBreps.Add(oneFace);
            }
        }

        /// <summary>
        /// Removes a GH_ObjectWrapper, then asks goo for its script value, which for geometry goo
        /// is the RhinoCommon object. If that throws or returns the same object, the input itself
        /// is returned.
        /// </summary>
        private static object Unwrap(object input)
        {
            if (input == null)
                return null;

            GH_ObjectWrapper wrapper = input as GH_ObjectWrapper;

            if (wrapper != null)
                input = wrapper.Value;

            IGH_Goo goo = input as IGH_Goo;

            if (goo != null)
            {
                try
                {
                    object value = goo.ScriptVariable();

                    if (value != null && value != input)
                        return value;
                }
                catch
                {
                }
            }

            return input;
        }

        /// <summary>
        /// Flips closed Breps whose normals point inward so that solids face outward, then compacts
        /// the Brep. Exceptions in either step are swallowed, so callers can use it anywhere
        /// without guarding.
        /// </summary>
        private static void CleanFast(Brep brep)
        {
            if (brep == null)
                return;

            try
            {
                if (brep.IsSolid && brep.SolidOrientation == BrepSolidOrientation.Inward)
                    brep.Flip();
            }
            catch
            {
            }

            try
            {
                brep.Compact();
            }
            catch
            {
            }
        }

        protected override Bitmap Icon
        {
            get
            {
                return IconLoader.Load(GetType());
            }
        }

        /// <summary>
        /// Identifies this component in saved Grasshopper definitions. Changing it would stop
        /// existing files from finding the component.
        /// </summary>
        public override Guid ComponentGuid
        {
            get
            {
                return new Guid("D9D5D3ED-96FD-4E05-A306-34D9694F4964");
            }
        }
    }
}

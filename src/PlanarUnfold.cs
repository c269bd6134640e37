/*
 * Converts the input to Breps, keeps those whose every face is planar, and unfolds each one island
 * by island. For each island, a breadth-first walk starts from the unvisited face whose center is
 * highest. The walk rotates each newly reached neighbor about the midpoint tangent of its shared
 * edge by the dihedral angle times the factor, and composes that rotation with its parent's
 * transform. Edges matched to seam curves are not crossed. Each island's faces are then tilted
 * from the root plane toward world Z, lowered by the factor, and written to their own branch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;

namespace CncPath
{
  /// <summary>
  /// Unfolds planar Brep faces by rotating each face around the shared edge with its adjacent face.
  /// Each island is rotated and lowered toward the XY plane by the unfold factor.
  /// </summary>
  public class PlanarUnfold : GH_Component
  {
    /// <summary>
    /// Registers the component under the "CNC.Path" category and "Tools" subcategory, with the
    /// description shown in the Grasshopper UI.
    /// </summary>
    public PlanarUnfold()
      : base("PlanarUnfold", "PUnfold", "Unfolds planar Brep faces by rotating adjacent faces around shared edges. Optional seam curves split the unfold into islands.", "CNC.Path", "Tools")
    { }

    /// <summary>
    /// Inputs by index: 0 is the geometry item, 1 is the factor with default 1.0, and 2 is the seam
    /// curve list.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
      p.AddGeometryParameter("Geometry", "G", "Input planar Brep, Surface, Mesh, Box, or convertible geometry.", GH_ParamAccess.item);
      p.AddNumberParameter("Factor", "F", "Unfold factor from 0 to 1. 0 keeps the original shape, 1 fully unfolds toward XY.", GH_ParamAccess.item, 1.0);
      p.AddCurveParameter("SeamCurves", "S", "Optional seam curves used to break unfold connections between faces.", GH_ParamAccess.list);
      // Making the seams optional lets the component solve without them; the seam list then stays
      // empty and no edge is treated as a seam.
      p[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
      p.AddBrepParameter("Unrolled", "U", "Unfolded Brep faces grouped by island.", GH_ParamAccess.tree);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      GeometryBase geometry = null;
      double factorIn = 1.0;
      var seamCurves = new List<Curve>();

      // Without geometry the solve ends here and no tree is set; factor and seams keep their
      // defaults if unset.
      if (!DA.GetData(0, ref geometry)) return;
      DA.GetData(1, ref factorIn);
      DA.GetDataList(2, seamCurves);

      var tree = Solve(geometry, factorIn, seamCurves);
      DA.SetDataTree(0, tree);
    }

    /// <summary>
    /// Returns an empty tree for null geometry, for no convertible Brep, or when every Brep has a
    /// non-planar face.
    /// </summary>
    private static DataTree<Brep> Solve(GeometryBase geometry, double factor, List<Curve> seamCurves)
    {
      var tree = new DataTree<Brep>();
      if (geometry == null) return tree;

      double tol = ModelTolerance();
      // Out-of-range factors are clamped, so 1.5 behaves as 1 and -0.2 as 0.
      double t = Clamp01(factor);

      var breps = CollectBreps(geometry, tol);
      if (breps.Count == 0) return tree;

      var cleanedCurves = CollectCurves(seamCurves);
      int islandOut = 0;

      for (int bi = 0; bi < breps.Count; bi++)
      {
        var brep = breps[bi];
        if (brep == null || !brep.IsValid) continue;
        // A Brep with even one non-planar face is skipped whole and adds no branch.
        if (!AllFacesPlanar(brep, tol)) continue;

        var seamEdgeKeys = BuildSeamEdgeKeys(brep, cleanedCurves, tol);

        int count = brep.Faces.Count;
        // Shared across this Brep's islands, so a face marked by one island's walk is never picked
        // as a later root.
        var visitedGlobal = new bool[count];

        while (true)
        {
          int rootIndex = NextRootHighestZ(brep, visitedGlobal);
          // -1 means every face has been reached, which ends the island loop.
          if (rootIndex < 0) break;

          if (!brep.Faces[rootIndex].TryGetPlane(out var rootPlane, tol) || !rootPlane.IsValid)
            rootPlane = Plane.WorldXY;

          // Fresh per island, so only faces reached from this root are copied out below.
          var visitedIsland = new bool[count];
          var islandTransforms = BuildTransformsIsland(brep, rootIndex, t, seamEdgeKeys, visitedGlobal, visitedIsland);

          var unrolledFaces = new List<Brep>();
          for (int i = 0; i < count; i++)
          {
            if (!visitedIsland[i]) continue;
            if (!islandTransforms[i].IsValid) continue;

            var face = brep.Faces[i];
            Brep transformed = null;
            try
            {
              // Copies the face as a standalone Brep so transforms never touch the collected Brep.
              transformed = face.DuplicateFace(true);
            }
            catch
            {
              transformed = null;
            }

            if (transformed == null) continue;
            transformed.Transform(islandTransforms[i]);
            unrolledFaces.Add(transformed);
          }

          // Applied after the per-face unfolding, so the whole island turns rigidly about the root
          // plane's origin.
          var alignment = AlignmentTransform(rootPlane, t);
          if (!alignment.IsIdentity)
          {
            for (int i = 0; i < unrolledFaces.Count; i++)
              unrolledFaces[i].Transform(alignment);
          }

          // Union of every face's box, so minZ is the lowest point of the entire island.
          var bbox = BoundingBox.Unset;
          for (int i = 0; i < unrolledFaces.Count; i++)
          {
            var b = unrolledFaces[i].GetBoundingBox(true);
            if (!b.IsValid) continue;
            if (!bbox.IsValid) bbox = b;
            else bbox.Union(b);
          }

          if (bbox.IsValid)
          {
            double minZ = bbox.Min.Z;
            // Example: minZ = 10 and t = 0.5 give a shift of -5, leaving the lowest point at Z =
            // 5; at t = 1 it lands on Z = 0. A negative minZ raises the island instead.
            if (Math.Abs(minZ) > 1e-9 && t > 0.0)
            {
              var down = Transform.Translation(0.0, 0.0, -minZ * t);
              for (int i = 0; i < unrolledFaces.Count; i++)
                unrolledFaces[i].Transform(down);
            }
          }

          // islandOut keeps counting across all Breps, so branches run {0}, {1}, ... without
          // restarting per Brep.
          var path = new GH_Path(islandOut);
          for (int i = 0; i < unrolledFaces.Count; i++)
            tree.Add(unrolledFaces[i], path);

          islandOut++;
        }
      }

      return tree;
    }

    private static double Clamp01(double x)
    {
      if (x < 0.0) return 0.0;
      if (x > 1.0) return 1.0;
      return x;
    }

    /// <summary>
    /// Falls back to 0.01 when there is no active document or reading it throws.
    /// </summary>
    private static double ModelTolerance()
    {
      try
      {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc != null)
          return doc.ModelAbsoluteTolerance;
      }
      catch
      {
      }
      return 0.01;
    }

    /// <summary>
    /// Stops at the first face that cannot fit a plane within tol; a Brep with no faces passes.
    /// </summary>
    private static bool AllFacesPlanar(Brep brep, double tol)
    {
      int count = brep.Faces.Count;
      for (int i = 0; i < count; i++)
      {
        if (!brep.Faces[i].TryGetPlane(out var plane, tol))
          return false;
      }
      return true;
    }

    /// <summary>
    /// Accepts one object or a collection; null, invalid or unconvertible items are dropped. When
    /// several Breps remain, they are joined, and only the first joined result is returned.
    /// </summary>
    private static List<Brep> CollectBreps(object value, double tol)
    {
      var list = new List<Brep>();

      // Geometry types are excluded here so they go through the single-object path instead of
      // being enumerated.
      if (value is IEnumerable && !(value is string) && !(value is Brep) && !(value is Surface) && !(value is Mesh) && !(value is GeometryBase))
      {
        if (value is IList l)
        {
          for (int i = 0; i < l.Count; i++)
          {
            var brep = EnsureBrep(l[i]);
            if (brep != null && brep.IsValid)
              list.Add(brep);
          }
        }
        else
        {
          foreach (object item in (IEnumerable)value)
          {
            var brep = EnsureBrep(item);
            if (brep != null && brep.IsValid)
              list.Add(brep);
          }
        }
      }
      else
      {
        var brep = EnsureBrep(value);
        if (brep != null && brep.IsValid)
          list.Add(brep);
      }

      if (list.Count > 1)
      {
        var joined = Brep.JoinBreps(list, tol);
        if (joined != null && joined.Length > 0 && joined[0] != null)
          return new List<Brep> { joined[0] };
      }

      return list;
    }

    /// <summary>
    /// Type checks run from specific to generic, so Brep, Surface, Mesh and Box are handled before
    /// the general GeometryBase conversion.
    /// </summary>
    private static Brep EnsureBrep(object geometry)
    {
      if (geometry == null) return null;

      if (geometry is Brep brep)
        return brep.DuplicateBrep();

      if (geometry is Surface surface)
        return Brep.CreateFromSurface(surface);

      if (geometry is Mesh mesh)
      {
        var m = mesh.DuplicateMesh();
        try { m.UnifyNormals(); } catch { }
        try { m.Normals.ComputeNormals(); } catch { }

        // Tries the first conversion mode, then falls back to the second if it yields null.
        var converted = Brep.CreateFromMesh(m, true);
        if (converted == null)
          converted = Brep.CreateFromMesh(m, false);
        return converted;
      }

      if (geometry is Box box)
      {
        if (!box.IsValid) return null;
        return box.ToBrep();
      }

      if (geometry is GeometryBase gb)
      {
        var fromGeneric = Brep.TryConvertBrep(gb);
        if (fromGeneric != null)
          return fromGeneric;
      }

      return null;
    }

    /// <summary>
    /// Keeps only Curve items; null input or items of other types contribute nothing.
    /// </summary>
    private static List<Curve> CollectCurves(object value)
    {
      var list = new List<Curve>();
      if (value == null) return list;

      if (value is Curve c)
      {
        list.Add(c);
        return list;
      }

      if (value is IEnumerable && !(value is string) && !(value is Curve))
      {
        if (value is IList l)
        {
          for (int i = 0; i < l.Count; i++)
          {
            if (l[i] is Curve cur)
              list.Add(cur);
          }
        }
        else
        {
          foreach (object item in (IEnumerable)value)
          {
            if (item is Curve cur)
              list.Add(cur);
          }
        }
      }

      return list;
    }

    /// <summary>
    /// Evaluates the middle of the UV domain, not the area centroid, so on a trimmed face the point
    /// can lie outside the trimmed region.
    /// </summary>
    private static Point3d FaceCenter(Brep brep, int faceIndex)
    {
      var face = brep.Faces[faceIndex];
      var iu = face.Domain(0);
      var iv = face.Domain(1);
      return face.PointAt(0.5 * (iu.Min + iu.Max), 0.5 * (iv.Min + iv.Max));
    }

    /// <summary>
    /// Strict comparison means ties in Z keep the lower face index; returns -1 when all faces are
    /// visited.
    /// </summary>
    private static int NextRootHighestZ(Brep brep, bool[] visited)
    {
      int count = brep.Faces.Count;
      int best = -1;
      double bestZ = double.NegativeInfinity;
      for (int i = 0; i < count; i++)
      {
        if (visited[i]) continue;
        var c = FaceCenter(brep, i);
        if (c.Z > bestZ)
        {
          bestZ = c.Z;
          best = i;
        }
      }
      return best;
    }

    /// <summary>
    /// Sampled at the domain center; a near-zero normal is returned as is rather than unitized.
    /// </summary>
    private static Vector3d FaceNormal(BrepFace face)
    {
      var iu = face.Domain(0);
      var iv = face.Domain(1);
      double u = 0.5 * (iu.Min + iu.Max);
      double v = 0.5 * (iv.Min + iv.Max);
      var n = face.NormalAt(u, v);
      if (!n.IsTiny(1e-12))
        n.Unitize();
      return n;
    }

    /// <summary>
    /// VectorAngle gives 0 to pi, and the cross product's projection on the axis sets the sign.
    /// Example: from (0,0,1) to (1,0,0) the cross is (0,1,0), giving +pi/2 about axis (0,1,0) and
    /// -pi/2 about (0,-1,0).
    /// </summary>
    private static double SignedAngle(Vector3d normalFrom, Vector3d normalTo, Vector3d axis)
    {
      double unsigned = Vector3d.VectorAngle(normalFrom, normalTo);
      var cross = Vector3d.CrossProduct(normalFrom, normalTo);
      var axisUnit = axis;
      // With no usable axis the unsigned angle is returned.
      if (axisUnit.IsTiny(1e-12))
        return unsigned;
      axisUnit.Unitize();
      double sign = Vector3d.Multiply(cross, axisUnit);
      if (sign < 0.0)
        return -unsigned;
      return unsigned;
    }

    /// <summary>
    /// Maps unordered face pairs to an edge index, using only edges with exactly two adjacent
    /// faces; if two faces share several edges, the first one is kept.
    /// </summary>
    private static Dictionary<EdgeKey, int> BuildEdgeFaceMap(Brep brep)
    {
      var map = new Dictionary<EdgeKey, int>(brep.Edges.Count);
      var edges = brep.Edges;
      for (int i = 0; i < edges.Count; i++)
      {
        var adjacent = edges[i].AdjacentFaces();
        if (adjacent == null || adjacent.Length != 2)
          continue;
        var key = new EdgeKey(adjacent[0], adjacent[1]);
        if (!map.ContainsKey(key))
          map.Add(key, i);
      }
      return map;
    }

    /// <summary>
    /// Returns -1 when no two-face edge joins the pair, which makes the walk skip that neighbor.
    /// </summary>
    private static int SharedEdgeIndex(Dictionary<EdgeKey, int> map, int faceA, int faceB)
    {
      if (map.TryGetValue(new EdgeKey(faceA, faceB), out int edgeIndex))
        return edgeIndex;
      return -1;
    }

    /// <summary>
    /// Each seam curve marks the single edge nearest its midpoint, as an unordered face pair, so
    /// every connection between those two faces is cut.
    /// </summary>
    private static HashSet<EdgeKey> BuildSeamEdgeKeys(Brep brep, List<Curve> seamCurves, double tol)
    {
      var keys = new HashSet<EdgeKey>();
      if (seamCurves == null || seamCurves.Count == 0)
        return keys;

      var edges = brep.Edges;
      int edgeCount = edges.Count;
      if (edgeCount == 0)
        return keys;

      // Example: tol 0.01 gives max(0.1, 0.05) = 0.1, while tol 0.001 gives the 0.05 floor.
      double maxDist = Math.Max(tol * 10.0, 0.05);

      for (int i = 0; i < seamCurves.Count; i++)
      {
        var curve = seamCurves[i];
        if (curve == null || !curve.IsValid) continue;

        var midpoint = curve.PointAt(curve.Domain.ParameterAt(0.5));
        int bestEdge = -1;
        double bestDist = double.MaxValue;

        for (int e = 0; e < edgeCount; e++)
        {
          var edgeCurve = edges[e].DuplicateCurve();
          if (edgeCurve == null || !edgeCurve.IsValid)
            continue;
          if (!edgeCurve.ClosestPoint(midpoint, out double edgeT))
            continue;
          var onEdge = edgeCurve.PointAt(edgeT);
          double dist = midpoint.DistanceTo(onEdge);
          if (dist < bestDist)
          {
            bestDist = dist;
            bestEdge = e;
          }
        }

        if (bestEdge < 0 || bestDist > maxDist)
          continue;

        var adjacent = edges[bestEdge].AdjacentFaces();
        // Boundary edges with one face cannot separate faces and are ignored.
        if (adjacent == null || adjacent.Length != 2)
          continue;
        keys.Add(new EdgeKey(adjacent[0], adjacent[1]));
      }

      return keys;
    }

    /// <summary>
    /// Breadth-first walk from the root, which gets identity; faces never reached keep
    /// Transform.Unset.
    /// </summary>
    private static Transform[] BuildTransformsIsland(Brep brep, int rootIndex, double factor, HashSet<EdgeKey> seamKeys, bool[] visitedGlobal, bool[] visitedIsland)
    {
      int count = brep.Faces.Count;
      var transforms = new Transform[count];
      var assigned = new bool[count];
      for (int i = 0; i < count; i++)
        transforms[i] = Transform.Unset;

      var edgeFaceMap = BuildEdgeFaceMap(brep);
      var queue = new Queue<int>();
      queue.Enqueue(rootIndex);
      assigned[rootIndex] = true;
      visitedGlobal[rootIndex] = true;
      visitedIsland[rootIndex] = true;
      transforms[rootIndex] = Transform.Identity;

      var faces = brep.Faces;
      var edges = brep.Edges;

      while (queue.Count > 0)
      {
        int faceIndex = queue.Dequeue();
        var face = faces[faceIndex];
        int[] adjacent = face.AdjacentFaces();
        if (adjacent == null || adjacent.Length == 0)
          continue;

        var parentNormal = FaceNormal(face);

        for (int ai = 0; ai < adjacent.Length; ai++)
        {
          int neighbor = adjacent[ai];
          if (neighbor < 0 || neighbor >= count) continue;
          // The first face to reach a neighbor becomes its parent, so breadth-first order decides
          // the hinge chain.
          if (assigned[neighbor]) continue;

          var key = new EdgeKey(faceIndex, neighbor);
          if (seamKeys != null && seamKeys.Contains(key))
            continue;

          int sharedEdge = SharedEdgeIndex(edgeFaceMap, faceIndex, neighbor);
          if (sharedEdge < 0) continue;

          var edgeCurve = edges[sharedEdge].DuplicateCurve();
          if (edgeCurve == null || !edgeCurve.IsValid) continue;

          double t = edgeCurve.Domain.ParameterAt(0.5);
          var pivot = edgeCurve.PointAt(t);
          var axis = edgeCurve.TangentAt(t);
          if (axis.IsTiny(1e-12)) continue;
          axis.Unitize();

          var neighborNormal = FaceNormal(faces[neighbor]);
          // Turning the neighbor by the full angle makes its normal match the parent's, laying it
          // into the parent's plane; factor 0.5 turns it halfway.
          double angle = SignedAngle(neighborNormal, parentNormal, axis);
          var local = Transform.Rotation(angle * factor, axis, pivot);
          // local acts first on the neighbor in original coordinates, where the edge pivot and
          // axis were measured; the parent's transform then carries both along.
          transforms[neighbor] = transforms[faceIndex] * local;

          assigned[neighbor] = true;
          visitedGlobal[neighbor] = true;
          visitedIsland[neighbor] = true;
          queue.Enqueue(neighbor);
        }
      }

      return transforms;
    }

    /// <summary>
    /// Rotates about the cross of the root normal and world Z, through the plane origin, by the
    /// factor times their angle. Example: normal (1,0,0) gives axis (0,-1,0) and angle pi/2, which
    /// at factor 1 turns the normal to +Z.
    /// </summary>
    private static Transform AlignmentTransform(Plane plane, double factor)
    {
      var n = plane.ZAxis;
      if (n.IsTiny(1e-12)) return Transform.Identity;
      n.Unitize();

      var up = Vector3d.ZAxis;
      double angle = Vector3d.VectorAngle(n, up);
      if (angle == 0.0) return Transform.Identity;

      var axis = Vector3d.CrossProduct(n, up);
      // A normal pointing straight down has a zero cross product and is left unrotated.
      if (axis.IsTiny(1e-12)) return Transform.Identity;
      axis.Unitize();

      return Transform.Rotation(angle * factor, axis, plane.Origin);
    }

    /// <summary>
    /// Boxes that only touch count as intersecting; either box being invalid gives false.
    /// </summary>
    private static bool AabbIntersects(BoundingBox a, BoundingBox b)
    {
      if (!a.IsValid || !b.IsValid) return false;
      if (a.Max.X < b.Min.X || a.Min.X > b.Max.X) return false;
      if (a.Max.Y < b.Min.Y || a.Min.Y > b.Max.Y) return false;
      if (a.Max.Z < b.Min.Z || a.Min.Z > b.Max.Z) return false;
      return true;
    }

    protected override System.Drawing.Bitmap Icon => IconLoader.Load(GetType());

    public override Guid ComponentGuid => new Guid("8F8F6617-AB3E-4D96-B5F8-E042B59264A4");

    /// <summary>
    /// Stores the smaller index first, so (5,3) and (3,5) compare and hash the same.
    /// </summary>
    private struct EdgeKey : IEquatable<EdgeKey>
    {
      public int A;
      public int B;

      public EdgeKey(int a, int b)
      {
        if (a < b)
        {
          A = a;
          B = b;
        }
        else
        {
          A = b;
          B = a;
        }
      }

      public bool Equals(EdgeKey other) => A == other.A && B == other.B;
      public override bool Equals(object obj) => obj is EdgeKey other && Equals(other);
      public override int GetHashCode() => unchecked((17 * 31 + A) * 31 + B);
    }
  }
}

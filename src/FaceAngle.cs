/*
 * Splits a Brep or Mesh into numbered faces and labels each edge shared by two faces with half the
 * angle between their normals, for a Grasshopper canvas. SolveInstance reads the inputs, unwraps
 * the geometry, clamps the offset and derives a nudge distance from the text size, then hands
 * everything to ProcessBrep or ProcessMesh. Both processors run two passes that share a per-face
 * reference point list: the face pass fills it and emits one branch per face, and the edge pass
 * indexes into it, so the face pass must come first. Labels read "low-high=angle", with " >45"
 * appended when the half angle exceeds 45 degrees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

// Labels: TextDot uses face index. TextEntity placed on a face plane near the shared edge.
// X axis aligned to the shared edge direction; plane origins are nudged along face normal to avoid occlusion.
namespace CncPath
{
    /// <summary>
    /// Grasshopper component with one generic geometry input, two numeric inputs and two tree
    /// outputs; all work happens in SolveInstance and the static helpers below.
    /// </summary>
    public class FaceAngle : GH_Component
    {
        /// <summary>
        /// Registers the display name, nickname, description, the "CNC.Path" tab and the "Tools"
        /// panel.
        /// </summary>
        public FaceAngle()
          : base(
              "FaceAngle",
              "FAngle",
              "Creates disjoint face labels and angle labels between adjacent Brep faces or Mesh faces.",
              "CNC.Path",
              "Tools")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Geometry", "G", "Input Brep or Mesh geometry.", GH_ParamAccess.item);
            // Defaults to 0.5; SolveInstance clamps it to 0..1, where 0 places a label at the face
            // reference point and 1 at the shared edge midpoint.
            p.AddNumberParameter(
                "TextOffset",
                "O",
                "Text placement offset from face center toward the shared edge. Use a value between 0 and 1.",
                GH_ParamAccess.item,
                0.5);
            // A value of zero or below is replaced by 10 in SolveInstance; the size also sets how
            // far labels are lifted off the face.
            p.AddNumberParameter(
                "TextSize",
                "S",
                "Text size for face and angle labels.",
                GH_ParamAccess.item,
                10.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // One branch per face index {fi}, holding the face copy or outline followed by its
            // TextDot.
            p.AddGenericParameter(
                "DisjointFaces",
                "D",
                "Data tree containing duplicated faces or mesh face outlines with face number dots.",
                GH_ParamAccess.tree);
            // Branches are keyed by the lower face index of each pair, so one branch can hold
            // several labels.
            p.AddGenericParameter(
                "AngleLabels",
                "A",
                "Data tree containing angle text labels between adjacent faces.",
                GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object inGeo = null;
            double offset01 = 0.5;
            double textHeight = 10.0;

            // Without geometry the method returns before setting either output.
            if (!DA.GetData(0, ref inGeo))
                return;

            DA.GetData(1, ref offset01);
            DA.GetData(2, ref textHeight);

            DataTree<object> disjoint = new DataTree<object>();
            DataTree<object> angle = new DataTree<object>();

            // A null result, or anything that is neither Brep nor Mesh, skips both processors and
            // leaves both trees empty.
            object resolvedGeo = UnwrapGeo(inGeo);
            double offset = Clamp01(offset01);
            double height = textHeight;

            if (height <= 0.0)
                height = 10.0;

            // Lift distance for labels: height 10 gives 1.5, while height 0.005 gives 0.00075 and
            // is raised to the floor of 0.001.
            double nudge = Math.Max((height * 0.15), 0.001);

            // Brep processing
            Brep brep = resolvedGeo as Brep;
            // An object cannot be both a Brep and a Mesh, so at most one of the two processors
            // runs.
            if (brep != null)
            {
                ProcessBrep(brep, offset, height, nudge, disjoint, angle);
            }

            // Mesh processing
            Mesh mesh = resolvedGeo as Mesh;
            if (mesh != null)
            {
                ProcessMesh(mesh, offset, height, nudge, disjoint, angle);
            }

            DA.SetDataTree(0, disjoint);
            DA.SetDataTree(1, angle);
        }

        /// <summary>
        /// Accepts raw geometry, a list of inputs, a Goo-style wrapper or a script variable, and
        /// returns the Brep or Mesh inside, or null.
        /// </summary>
        private static object UnwrapGeo(object value)
        {
            if (value == null)
                return null;

            // For a list only the first element is examined; an empty list or a null first element
            // yields null.
            var list = value as System.Collections.IList;
            if (list != null)
            {
                if (list.Count == 0)
                    return null;

                value = list[0];
                if (value == null)
                    return null;
            }

            if (value is Brep || value is Mesh)
                return value;

            // Probes "ScriptVariable", then "Value", then "Geometry" by reflection, returning the
            // first one that yields a Brep or Mesh.
            object sv = TryGetPropOrMethod(value, "ScriptVariable");
            if (sv is Brep || sv is Mesh)
                return sv;

            object val = TryGetPropOrMethod(value, "Value");
            if (val is Brep || val is Mesh)
                return val;

            object geo = TryGetPropOrMethod(value, "Geometry");
            if (geo is Brep || geo is Mesh)
                return geo;

            try
            {
                // Typed fallback for Grasshopper's own wrappers, reached only when none of the
                // reflected members produced geometry.
                GH_Brep ghBrep = value as GH_Brep;
                if (ghBrep != null && ghBrep.Value != null)
                    return ghBrep.Value;

                GH_Mesh ghMesh = value as GH_Mesh;
                if (ghMesh != null && ghMesh.Value != null)
                    return ghMesh.Value;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Reads a public instance property by name or, failing that, calls a public parameterless
        /// method of that name; any exception, including an ambiguous match, yields null.
        /// </summary>
        private static object TryGetPropOrMethod(object value, string name)
        {
            if (value == null)
                return null;

            try
            {
                Type t = value.GetType();

                PropertyInfo pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (pi != null)
                    return pi.GetValue(value, null);

                // Type.EmptyTypes restricts the lookup to the overload that takes no arguments.
                MethodInfo mi = t.GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (mi != null)
                    return mi.Invoke(value, null);
            }
            catch
            {
            }

            return null;
        }

        private static double Clamp01(double value)
        {
            if (value < 0.0)
                return 0.0;
            if (value > 1.0)
                return 1.0;
            return value;
        }

        /// <summary>
        /// Prefers the area centroid; if that computation fails the bounding box center is used,
        /// and Point3d.Unset only if both fail.
        /// </summary>
        private static Point3d CentroidOfFace(BrepFace face)
        {
            try
            {
                AreaMassProperties amp = AreaMassProperties.Compute(face);
                if (amp != null)
                    return amp.Centroid;
            }
            catch
            {
            }

            try
            {
                return face.GetBoundingBox(true).Center;
            }
            catch
            {
            }

            return Point3d.Unset;
        }

        /// <summary>
        /// Finds the arc-length midpoint of a curve and its unit tangent there; returns false only
        /// for a null or near-zero-length curve.
        /// </summary>
        private static bool CurveMidpointAndTangent(Curve curve, out Point3d midpoint, out Vector3d tangent)
        {
            midpoint = Point3d.Unset;
            tangent = Vector3d.Unset;

            if (curve == null)
                return false;

            double length = 0.0;
            try
            {
                length = curve.GetLength();
            }
            catch
            {
                length = 0.0;
            }

            if (length <= 1e-12)
                return false;

            double t;
            // The parameter at half the length is the true midpoint even on unevenly parameterized
            // curves; if it cannot be found the domain midpoint is used.
            if (!curve.LengthParameter(length * 0.5, out t))
            {
                Interval domain = curve.Domain;
                t = 0.5 * (domain.T0 + domain.T1);
            }

            midpoint = curve.PointAt(t);
            tangent = curve.TangentAt(t);

            if (tangent.IsTiny(1e-12))
            {
                Interval domain = curve.Domain;
                double mid = 0.5 * (domain.T0 + domain.T1);
                tangent = curve.TangentAt(mid);
            }

            // A usable midpoint is still reported with an Unset tangent, and ProcessBrep then
            // substitutes the world X axis.
            if (tangent.IsTiny(1e-12))
            {
                tangent = Vector3d.Unset;
                return true;
            }

            tangent.Unitize();
            return true;
        }

        /// <summary>
        /// Pulls a point onto the face and returns the face frame there with its origin moved to
        /// the pulled point; false only when the closest-point search fails.
        /// </summary>
        private static bool PointOnFaceAndFrame(BrepFace face, Point3d point, out Point3d projectedPoint, out Plane plane)
        {
            projectedPoint = Point3d.Unset;
            plane = Plane.Unset;

            double u;
            double v;
            if (!face.ClosestPoint(point, out u, out v))
                return false;

            projectedPoint = face.PointAt(u, v);

            Plane p;
            // Where the surface gives no frame, a world-Z plane at the pulled point stands in.
            if (!face.FrameAt(u, v, out p))
                p = new Plane(projectedPoint, Vector3d.ZAxis);

            p.Origin = projectedPoint;
            plane = p;
            return true;
        }

        /// <summary>
        /// Removes the normal component of a vector, assuming a unit normal; (1,0,1) against normal
        /// (0,0,1) gives (1,0,0).
        /// </summary>
        private static Vector3d ProjectToPlane(Vector3d vector, Vector3d normal)
        {
            return vector - normal * (vector * normal);
        }

        /// <summary>
        /// Spins a plane about its own Z axis so its X axis runs along the direction flattened into
        /// the plane; a direction parallel to the normal leaves the plane unchanged.
        /// </summary>
        private static Plane AlignPlaneXToDir(Plane plane, Vector3d direction)
        {
            Vector3d dir = new Vector3d(direction);
            dir = ProjectToPlane(dir, plane.ZAxis);

            if (dir.IsTiny(1e-12))
                return plane;

            dir.Unitize();

            // VectorAngle measured about the plane normal gives the rotation that carries the
            // current X axis onto dir.
            double ang = Vector3d.VectorAngle(plane.XAxis, dir, plane.ZAxis);
            plane.Rotate(ang, plane.ZAxis, plane.Origin);

            // Guard: if the rotated X axis still points away from dir, a further half turn brings
            // it onto dir.
            if ((plane.XAxis * dir) < 0.0)
                plane.Rotate(Math.PI, plane.ZAxis, plane.Origin);

            return plane;
        }

        /// <summary>
        /// Builds a text entity on the given plane; middle-center justification makes the plane
        /// origin the center of the text, so the computed placement point sits in the middle of the
        /// label.
        /// </summary>
        private static TextEntity MakeTextOnPlane(string text, Plane plane, double height)
        {
            TextEntity te = new TextEntity();
            te.PlainText = text;
            te.Plane = plane;
            te.TextHeight = height;

            try
            {
                te.Justification = TextJustification.MiddleCenter;
            }
            catch
            {
            }

            return te;
        }

        /// <summary>
        /// Emits a duplicated face and numbered dot per face, then one angle label per edge shared
        /// by two distinct faces; invalid or faceless Breps produce nothing.
        /// </summary>
        private static void ProcessBrep(Brep brep, double offset01, double textHeight, double nudge,
            DataTree<object> disjoint, DataTree<object> angle)
        {
            if (brep == null || !brep.IsValid)
                return;

            if (brep.Faces == null || brep.Faces.Count == 0)
                return;

            // Pre-calc, per face, a point on the face closest to centroid (for placement)
            List<Point3d> faceRefPt = new List<Point3d>(brep.Faces.Count);

            // The reference point is the centroid pulled onto the face, since the centroid of a
            // curved or non-convex face can lie off it; if pulling fails the raw centroid is kept.
            for (int fi = 0; fi < brep.Faces.Count; fi++)
            {
                BrepFace face = brep.Faces[fi];
                Point3d c = CentroidOfFace(face);

                Point3d pOn;
                Plane frame;
                if (!PointOnFaceAndFrame(face, c, out pOn, out frame))
                    pOn = c;

                faceRefPt.Add(pOn);

                GH_Path facePath = new GH_Path(fi);

                Brep faceCopy = null;
                try
                {
                    faceCopy = face.DuplicateFace(false);
                }
                catch
                {
                    faceCopy = null;
                }

                if (faceCopy != null)
                    disjoint.Add(faceCopy, facePath);

                // The dot text equals the branch index, so the numbers in the labels can be
                // matched to the branches.
                TextDot dot = new TextDot(fi.ToString(), pOn);
                disjoint.Add(dot, facePath);
            }

            // Adjacent faces via topology edges
            for (int ei = 0; ei < brep.Edges.Count; ei++)
            {
                BrepEdge e = brep.Edges[ei];

                int[] adj = null;
                try
                {
                    int[] fa = e.AdjacentFaces();
                    if (fa != null)
                    {
                        List<int> list = new List<int>();
                        foreach (int v in fa)
                            list.Add(v);
                        adj = list.ToArray();
                    }
                }
                catch
                {
                    adj = null;
                }

                // Only edges with exactly two adjacent faces are labeled; naked edges with one
                // face and non-manifold edges with three or more are skipped.
                if (adj == null || adj.Length != 2)
                    continue;

                int f1 = adj[0];
                int f2 = adj[1];

                // A seam edge whose both sides belong to the same face has no angle to report.
                if (f1 == f2)
                    continue;

                // Sorting the pair keeps the label text and the output branch independent of the
                // order AdjacentFaces returns.
                int minF = Math.Min(f1, f2);
                int maxF = Math.Max(f1, f2);

                Curve ec = null;
                try
                {
                    ec = e.DuplicateCurve();
                }
                catch
                {
                    ec = null;
                }

                if (ec == null)
                    continue;

                Point3d mid;
                Vector3d tan;
                if (!CurveMidpointAndTangent(ec, out mid, out tan))
                    continue;

                double u1;
                double v1;
                double u2;
                double v2;

                if (!brep.Faces[f1].ClosestPoint(mid, out u1, out v1))
                    continue;

                if (!brep.Faces[f2].ClosestPoint(mid, out u2, out v2))
                    continue;

                Vector3d n1 = brep.Faces[f1].NormalAt(u1, v1);
                Vector3d n2 = brep.Faces[f2].NormalAt(u2, v2);

                if (n1.IsTiny(1e-12) || n2.IsTiny(1e-12))
                    continue;

                n1.Unitize();
                n2.Unitize();

                // VectorAngle lies between 0 and pi, so the label lies between 0 and 90: faces
                // with normals 90 degrees apart read 45.00 without the marker, normals 120 degrees
                // apart read 60.00 >45.
                double dihRad = Vector3d.VectorAngle(n1, n2);
                double dihDeg = dihRad * (180.0 / Math.PI);
                double labelAngleDeg = dihDeg * 0.5;

                if (labelAngleDeg < 0.0)
                    labelAngleDeg = 0.0;

                string star = labelAngleDeg > 45.0 ? " >45" : "";
                string label = minF.ToString() + "-" + maxF.ToString() + "=" + labelAngleDeg.ToString("0.00") + star;

                // decide which face gets the label based on first face index
                Point3d refA = faceRefPt[f1];
                Point3d refB = faceRefPt[f2];

                // Offset toward the shared edge_midpoint but between centroids
                Point3d pA = refA + (mid - refA) * offset01;   // pairs with f1
                // Each point moves from its face reference point toward the edge midpoint by the
                // offset fraction: with reference (0,0,0), midpoint (10,0,0) and offset 0.5 the
                // point is (5,0,0).
                Point3d pB = refB + (mid - refB) * offset01;   // pairs with f2

                // Project onto each face and get as frame
                Point3d origA, origB;
                Plane frameA, frameB;

                // Failing to pull either point onto its face drops the whole label for this edge.
                if (!PointOnFaceAndFrame(brep.Faces[f1], pA, out origA, out frameA))
                    continue;
                if (!PointOnFaceAndFrame(brep.Faces[f2], pB, out origB, out frameB))
                    continue;

                // X = edge tangent direction
                Vector3d xDir = tan;
                // Covers the Unset tangent from CurveMidpointAndTangent.
                if (!xDir.IsValid || xDir.IsTiny(1e-12))
                    xDir = Vector3d.XAxis;

                // Aligning both frames to the same edge direction makes the text run parallel to
                // the shared edge on either face.
                frameA = AlignPlaneXToDir(frameA, xDir);
                frameB = AlignPlaneXToDir(frameB, xDir);

                // Nudge origin along face normal to reduce occlusion by neighboring faces
                frameA.Origin = frameA.Origin + frameA.ZAxis * nudge;
                // The lift follows each frame's Z axis, which comes from the face frame or the
                // world-Z fallback.
                frameB.Origin = frameB.Origin + frameB.ZAxis * nudge;

                // Build text on the respective plane
                var teA = MakeTextOnPlane(label, frameA, textHeight);
                // Both labels are built, but only the one on the lower-index face is output, under
                // that face's branch.
                var teB = MakeTextOnPlane(label, frameB, textHeight);

                // Choose which side to output: use first face index group
                if (minF == f1)
                    angle.Add(teA, new GH_Path(minF));
                else
                    angle.Add(teB, new GH_Path(minF));
            }
        }

        // ---- MESH SUPPORT ----
        private static List<Point3d> MeshFaceVertices(Mesh mesh, int faceIndex)
        {
            // Returns three points for a triangle or four for a quad, in the face's A, B, C, D
            // order.
            List<Point3d> pts = new List<Point3d>();
            var face = mesh.Faces[faceIndex];
            Point3f a = mesh.Vertices[face.A];
            Point3f b = mesh.Vertices[face.B];
            Point3f c = mesh.Vertices[face.C];
            pts.Add(new Point3d(a));
            pts.Add(new Point3d(b));
            pts.Add(new Point3d(c));
            if (face.IsQuad)
            {
                Point3f d = mesh.Vertices[face.D];
                pts.Add(new Point3d(d));
            }
            return pts;
        }

        /// <summary>
        /// Plain average of the three or four corner points, not an area-weighted centroid.
        /// </summary>
        private static Point3d MeshFaceCentroid(Mesh mesh, int faceIndex)
        {
            List<Point3d> pts = MeshFaceVertices(mesh, faceIndex);
            double sx = 0.0, sy = 0.0, sz = 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                sx += pts[i].X;
                sy += pts[i].Y;
                sz += pts[i].Z;
            }
            double inv = 1.0 / pts.Count;
            return new Point3d(sx * inv, sy * inv, sz * inv);
        }

        /// <summary>
        /// Builds a plane at the given origin with the normal taken from the cross product of the
        /// first two edges from vertex A; a degenerate triangle falls back to world Z.
        /// </summary>
        private static Plane MeshFacePlane(Mesh mesh, int faceIndex, Point3d origin)
        {
            List<Point3d> pts = MeshFaceVertices(mesh, faceIndex);
            if (pts.Count < 3)
                return new Plane(origin, Vector3d.ZAxis);

            Vector3d v1 = pts[1] - pts[0];
            Vector3d v2 = pts[2] - pts[0];
            Vector3d n = Vector3d.CrossProduct(v1, v2);
            if (n.IsTiny(1e-12))
                return new Plane(origin, Vector3d.ZAxis);
            n.Unitize();
            return new Plane(origin, n);
        }

        /// <summary>
        /// Moves a point along the plane's unit Z axis by its signed distance, landing it on the
        /// plane.
        /// </summary>
        private static Point3d ProjectPointToPlane(Point3d point, Plane plane)
        {
            double dist = (point - plane.Origin) * plane.ZAxis;
            return point - plane.ZAxis * dist;
        }

        /// <summary>
        /// Closes the outline by repeating the first vertex, giving four points for a triangle and
        /// five for a quad.
        /// </summary>
        private static PolylineCurve PolylineFromMeshFace(Mesh mesh, int faceIndex)
        {
            List<Point3d> pts = MeshFaceVertices(mesh, faceIndex);
            if (pts.Count == 3)
            {
                return new PolylineCurve(new Point3d[] { pts[0], pts[1], pts[2], pts[0] });
            }
            return new PolylineCurve(new Point3d[] { pts[0], pts[1], pts[2], pts[3], pts[0] });
        }

        /// <summary>
        /// Mesh counterpart of ProcessBrep with the same outputs, using topology edges and
        /// vertex-based centroids and planes.
        /// </summary>
        private static void ProcessMesh(Mesh mesh, double offset01, double textHeight, double nudge,
            DataTree<object> disjoint, DataTree<object> angle)
        {
            if (mesh == null || !mesh.IsValid)
                return;

            if (mesh.Faces == null || mesh.Faces.Count == 0)
                return;

            try
            {
                // Face normals are recomputed up front because the edge pass reads FaceNormals by
                // face index.
                mesh.FaceNormals.ComputeFaceNormals();
            }
            catch
            {
            }

            List<Point3d> faceRefPt = new List<Point3d>(mesh.Faces.Count);

            // The vertex average serves directly as reference point and dot position, with no
            // projection onto the face.
            for (int fi = 0; fi < mesh.Faces.Count; fi++)
            {
                Point3d c = MeshFaceCentroid(mesh, fi);
                faceRefPt.Add(c);

                GH_Path facePath = new GH_Path(fi);

                PolylineCurve outline = PolylineFromMeshFace(mesh, fi);
                disjoint.Add(outline, facePath);

                TextDot dot = new TextDot(fi.ToString(), c);
                disjoint.Add(dot, facePath);
            }

            Rhino.Geometry.Collections.MeshTopologyEdgeList te = mesh.TopologyEdges;

            // Topology edges merge coincident vertices, so faces that share an edge only by
            // position still count as neighbours.
            for (int ei = 0; ei < te.Count; ei++)
            {
                int[] connected = null;
                try
                {
                    connected = te.GetConnectedFaces(ei);
                }
                catch
                {
                    connected = null;
                }

                // As with Breps, only edges bordered by exactly two faces get a label.
                if (connected == null || connected.Length != 2)
                    continue;

                int f1 = connected[0];
                int f2 = connected[1];

                if (f1 == f2)
                    continue;

                int minF = Math.Min(f1, f2);
                int maxF = Math.Max(f1, f2);

                // Midpoint and direction come straight from the edge's two topology vertices; a
                // zero-length edge falls back to the world X axis.
                IndexPair tv = te.GetTopologyVertices(ei);
                Point3d v0 = (Point3d)mesh.TopologyVertices[tv.I];
                Point3d v1 = (Point3d)mesh.TopologyVertices[tv.J];
                Point3d mid = new Point3d(
                    (v0.X + v1.X) * 0.5,
                    (v0.Y + v1.Y) * 0.5,
                    (v0.Z + v1.Z) * 0.5);

                Vector3d tangent = new Vector3d(v1 - v0);
                if (tangent.IsTiny(1e-12))
                    tangent = Vector3d.XAxis;
                else
                    tangent.Unitize();

                // The angle uses the computed face normals, while the label plane below uses the
                // first-triangle normal of each face.
                Vector3d n1 = new Vector3d(mesh.FaceNormals[f1]);
                Vector3d n2 = new Vector3d(mesh.FaceNormals[f2]);

                if (n1.IsTiny(1e-12) || n2.IsTiny(1e-12))
                    continue;

                n1.Unitize();
                n2.Unitize();

                double dihRad = Vector3d.VectorAngle(n1, n2);
                double dihDeg = dihRad * (180.0 / Math.PI);
                double labelAngleDeg = dihDeg * 0.5;

                if (labelAngleDeg < 0.0)
                    labelAngleDeg = 0.0;

                string star = labelAngleDeg > 45.0 ? " >45" : "";
                string label = minF.ToString() + "-" + maxF.ToString() + "=" + labelAngleDeg.ToString("0.00") + star;

                Point3d refA = faceRefPt[f1];
                Point3d refB = faceRefPt[f2];

                Point3d pA = refA + (mid - refA) * offset01;
                Point3d pB = refB + (mid - refB) * offset01;

                // Frames start at the face centroid, then their origins are replaced by the offset
                // points projected onto each face plane.
                Plane frameA = MeshFacePlane(mesh, f1, refA);
                Plane frameB = MeshFacePlane(mesh, f2, refB);

                Point3d origA = ProjectPointToPlane(pA, frameA);
                Point3d origB = ProjectPointToPlane(pB, frameB);

                frameA.Origin = origA;
                frameB.Origin = origB;

                frameA = AlignPlaneXToDir(frameA, tangent);
                frameB = AlignPlaneXToDir(frameB, tangent);

                frameA.Origin = frameA.Origin + frameA.ZAxis * nudge;
                frameB.Origin = frameB.Origin + frameB.ZAxis * nudge;

                var teA = MakeTextOnPlane(label, frameA, textHeight);
                // Same choice as for Breps: only the label on the lower-index face is added, under
                // branch {minF}.
                var teB = MakeTextOnPlane(label, frameB, textHeight);

                if (minF == f1)
                    angle.Add(teA, new GH_Path(minF));
                else
                    angle.Add(teB, new GH_Path(minF));
            }
        }

        /// <summary>
        /// The icon is looked up by component type through the shared loader.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return CncPath.IconLoader.Load(this.GetType());
            }
        }

        /// <summary>
        /// Grasshopper identifies the component by this id in saved definitions, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("D2D3315D-41F6-4F4E-B23F-C38C2FA1E749"); }
        }
    }
}

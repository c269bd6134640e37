/*
 * Holds one shared, process-wide sculpting session: a private working copy of the input mesh that
 * brush stamps push along its normals, plus a published duplicate for output. Reset copies the
 * input, welds coincident vertices into groups by rounded position, stores each group's centroid
 * and averaged normal, indexes the centroids in an RTree and refreshes the output. Ensure or Reset
 * must run first; until then ApplyBrush does nothing and GetAverageNormal returns Unset. Each
 * stamp queries the tree and moves whole groups, so welded seams stay closed, and it refreshes
 * normals and the tree periodically.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace CncPath
{
    public static class MeshSculptState
    {
        public static Point3d LastHit = Point3d.Unset;
        public static Curve LastCircle = null;

        /// <summary>
        /// The mesh the brush edits in place. GetOutputMesh hands out duplicates of it, while
        /// GetWorkMesh returns this instance itself.
        /// </summary>
        private static Mesh WorkMesh = null;
        private static Mesh OutputMesh = null;

        /// <summary>
        /// Group index i in the tree, VertexGroups, GroupPoints and GroupNormals all refer to the
        /// same welded group, so the four must be rebuilt together whenever the groups change.
        /// </summary>
        private static RTree GroupTree = null;
        private static List<int[]> VertexGroups = null;
        private static Point3d[] GroupPoints = null;
        private static Vector3d[] GroupNormals = null;

        /// <summary>
        /// Centre of the last applied stamp, used to space stamps; while it is Unset, the next
        /// stamp is never skipped.
        /// </summary>
        private static Point3d LastBrushPoint = Point3d.Unset;

        /// <summary>
        /// Counts from the mesh last loaded, which Ensure compares against; -1 guarantees the first
        /// comparison differs.
        /// </summary>
        private static int LastVertexCount = -1;
        private static int LastFaceCount = -1;
        /// <summary>
        /// Previous reset input, kept so HandleResetButton reacts only to a change from false to
        /// true.
        /// </summary>
        private static bool LastResetState = false;

        /// <summary>
        /// Counts applied stamps only, so skipped stamps do not advance the schedule for refreshing
        /// normals and the tree.
        /// </summary>
        private static int StrokeCount = 0;
        /// <summary>
        /// Cell size used to weld vertices; Reset recomputes it from the document tolerance.
        /// </summary>
        private static double GroupTolerance = 0.000001;

        public static Mesh GetWorkMesh()
        {
            return WorkMesh;
        }

        /// <summary>
        /// Prefers the cached output and rebuilds it from the work mesh if it is missing. Failing
        /// both, it returns the caller's mesh, so a fresh session can still show the unedited
        /// input. It returns null only when all three are absent or invalid.
        /// </summary>
        public static Mesh GetOutputMesh(Mesh fallbackMesh)
        {
            if (OutputMesh != null && OutputMesh.IsValid)
            {
                return OutputMesh;
            }

            if (WorkMesh != null && WorkMesh.IsValid)
            {
                UpdateOutputMesh();
                return OutputMesh;
            }

            if (fallbackMesh != null && fallbackMesh.IsValid)
            {
                return fallbackMesh;
            }

            return null;
        }

        /// <summary>
        /// Drops every cached mesh and index, so the next Ensure call with a mesh rebuilds
        /// everything through Reset.
        /// </summary>
        public static void Clear()
        {
            WorkMesh = null;
            OutputMesh = null;
            GroupTree = null;
            VertexGroups = null;
            GroupPoints = null;
            GroupNormals = null;

            LastHit = Point3d.Unset;
            LastCircle = null;
            LastBrushPoint = Point3d.Unset;

            LastVertexCount = -1;
            LastFaceCount = -1;
            LastResetState = false;
            StrokeCount = 0;
        }

        public static void HandleResetButton(bool resetState, Mesh inputMesh)
        {
            // Resets once per press, so holding the input true across solutions does not keep
            // wiping the sculpt.
            if (resetState && !LastResetState)
            {
                Reset(inputMesh);
            }

            LastResetState = resetState;
        }

        /// <summary>
        /// A light check for each solution: only a new session or a change in vertex or face count
        /// triggers Reset. Moving the vertices of an input that keeps the same counts leaves the
        /// current sculpt in place.
        /// </summary>
        public static void Ensure(Mesh inputMesh)
        {
            if (inputMesh == null)
            {
                return;
            }

            if (WorkMesh == null)
            {
                Reset(inputMesh);
                return;
            }

            if (inputMesh.Vertices.Count != LastVertexCount || inputMesh.Faces.Count != LastFaceCount)
            {
                Reset(inputMesh);
                return;
            }

            if (OutputMesh == null || !OutputMesh.IsValid)
            {
                UpdateOutputMesh();
            }
        }

        public static void Reset(Mesh inputMesh)
        {
            if (inputMesh == null)
            {
                return;
            }

            // Works on a duplicate so brush edits never touch the caller's mesh. Normals are
            // computed here because the group normals are averaged from them.
            WorkMesh = inputMesh.DuplicateMesh();
            WorkMesh.Normals.ComputeNormals();

            LastHit = Point3d.Unset;
            LastCircle = null;
            LastBrushPoint = Point3d.Unset;

            LastVertexCount = inputMesh.Vertices.Count;
            LastFaceCount = inputMesh.Faces.Count;
            StrokeCount = 0;

            // A model tolerance of 0.01 gives a cell of 0.001. With no active document, or a
            // tolerance below 0.00001, the floor of 0.000001 applies.
            GroupTolerance = Math.Max(Rhino.RhinoDoc.ActiveDoc != null ? Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance * 0.1 : 0.000001, 0.000001);

            // Order matters: the tree is filled from GroupPoints, which BuildVertexGroups creates.
            BuildVertexGroups();
            RebuildGroupTree();
            UpdateOutputMesh();
        }

        /// <summary>
        /// The box search is not filtered by distance, so groups in the corners of the cube around
        /// the centre also contribute. Each group counts once, however many vertices it welds.
        /// </summary>
        public static Vector3d GetAverageNormal(Point3d centerPoint, double radius)
        {
            if (WorkMesh == null || radius <= 0.0 || VertexGroups == null)
            {
                return Vector3d.Unset;
            }

            var groupIds = SearchGroups(centerPoint, radius);
            if (groupIds.Count == 0)
            {
                return Vector3d.Unset;
            }

            var average = Vector3d.Zero;

            for (int i = 0; i < groupIds.Count; i++)
            {
                int groupId = groupIds[i];

                if (groupId < 0 || groupId >= GroupNormals.Length)
                {
                    continue;
                }

                average += GroupNormals[groupId];
            }

            // Returns Unset when no group normals were found or they cancel out; callers must
            // check before using the direction.
            if (!average.Unitize())
            {
                return Vector3d.Unset;
            }

            return average;
        }

        public static void ApplyBrush(Point3d centerPoint, double radius, double strength, int brushType)
        {
            if (WorkMesh == null || GroupTree == null || VertexGroups == null)
            {
                return;
            }

            // Skip stamps that are closer than a minimum distance to the previous one.
            if (LastBrushPoint.IsValid)
            {
                // For radius 10 the minimum spacing is 0.12, so a drag that moves less than that
                // since the last applied stamp changes nothing. The 0.0001 floor keeps tiny
                // brushes from stamping on every call.
                double minDist = Math.Max(radius * 0.012, 0.0001);

                if (centerPoint.DistanceToSquared(LastBrushPoint) < minDist * minDist)
                {
                    return;
                }
            }

            // Set before the search, so a stamp that finds no groups still becomes the spacing
            // reference.
            LastBrushPoint = centerPoint;

            double r2 = radius * radius;
            // The tree may hold centroids up to five stamps old, so candidates come from old
            // positions while the exact radius test below uses the current GroupPoints.
            var groupIds = SearchGroups(centerPoint, radius);

            for (int i = 0; i < groupIds.Count; i++)
            {
                int groupId = groupIds[i];

                if (groupId < 0 || groupId >= GroupPoints.Length)
                {
                    continue;
                }

                Point3d pt = GroupPoints[groupId];
                double d2 = pt.DistanceToSquared(centerPoint);

                if (d2 > r2)
                {
                    continue;
                }

                double dist = Math.Sqrt(d2);
                double t = dist / radius;

                // t is 0 at the centre and 1 at the rim. For some brush types the falloff exceeds
                // 1 or goes negative, which scales up or reverses the push.
                double falloff = ComputeFalloff(t, brushType, pt, centerPoint, radius, groupId);

                if (Math.Abs(falloff) < 0.0000001)
                {
                    continue;
                }

                Vector3d normal = GroupNormals[groupId];

                if (!normal.Unitize())
                {
                    continue;
                }

                // Strength acts as a length: with strength 2 and falloff 0.5, each vertex of the
                // group moves 1 unit along the group normal. A negative strength pulls inward.
                Vector3d move = normal * strength * falloff;

                int[] vertices = VertexGroups[groupId];

                for (int j = 0; j < vertices.Length; j++)
                {
                    int vi = vertices[j];
                    Point3d p = WorkMesh.Vertices.Point3dAt(vi);
                    Point3d np = p + move;

                    WorkMesh.Vertices.SetVertex(vi, np.X, np.Y, np.Z);
                }

                // The centroid moves by the same vector instead of being recomputed, which keeps
                // it current for the next stamp's distance test.
                GroupPoints[groupId] = pt + move;
            }

            // Normals are refreshed only every fourth stamp and the tree every sixth. Between
            // refreshes, stamps push along slightly stale normals.
            StrokeCount++;

            if (StrokeCount % 4 == 0)
            {
                WorkMesh.Normals.ComputeNormals();
                UpdateGroupNormals();
            }

            if (StrokeCount % 6 == 0)
            {
                RebuildGroupTree();
            }

            // Each stamp republishes a fresh duplicate so downstream components see the change.
            UpdateOutputMesh();
        }

        /// <summary>
        /// Maps the normalised distance t to a weight for each brush type. Any brush type other
        /// than 0 to 3 uses a smoothstep of 1 - t.
        /// </summary>
        private static double ComputeFalloff(double t, int brushType, Point3d point, Point3d center, double radius, int groupId)
        {
            t = Clamp01(t);

            if (brushType == 0)
            {
                // Sphere: t = 0.5 gives cos(π/4) ≈ 0.707, falling to 0 at the rim.
                return Math.Cos(t * Math.PI * 0.5);
            }

            if (brushType == 1)
            {
                double v = 1.0 - t * t;

                if (v < 0.0)
                {
                    v = 0.0;
                }

                // Parabola: t = 0.5 gives 0.75^2.6 ≈ 0.47, a narrower peak than the sphere.
                return Math.Pow(v, 2.6);
            }

            if (brushType == 2)
            {
                double v = 1.0 - t * 1.04;

                if (v < 0.0)
                {
                    v = 0.0;
                }

                // Mountain: the tip is nearly flat for t < 0.08 (t = 0.04 gives 0.99), then a
                // linear slope reaches 0 at t ≈ 0.96, with t = 0.5 giving 0.48. Across t = 0.08
                // the weight steps from about 0.98 to 0.92.
                if (t < 0.08)
                {
                    v = 1.0 - t * 0.25;
                }

                // The 1.15 gain makes the peak weight 1.15, so the tip moves further than the
                // strength.
                return v * 1.15;
            }

            if (brushType == 3)
            {
                double u = 1.0 - t;
                // Smoothstep of u: 1 at the centre, 0 at the rim, with zero slope at both ends.
                u = u * u * (3.0 - 2.0 * u);

                double n = DenseNoiseValue(point, center, radius, groupId);

                // The noise lies in [-1, 1], so this brush both raises and lowers, by at most 1.75
                // times the strength.
                return u * n * 1.75;
            }

            double w = 1.0 - t;
            return w * w * (3.0 - 2.0 * w);
        }

        /// <summary>
        /// Gives a deterministic value in [-1, 1] from the point's offset to the brush centre, in
        /// radius units, plus its group index. The same point, centre and radius always give the
        /// same value.
        /// </summary>
        private static double DenseNoiseValue(Point3d point, Point3d center, double radius, int groupId)
        {
            double scale = Math.Max(radius, 0.0001);

            double x = (point.X - center.X) / scale;
            double y = (point.Y - center.Y) / scale;
            double z = (point.Z - center.Z) / scale;

            double n1 = Math.Sin(x * 145.13 + y * 91.91 + z * 113.31 + groupId * 0.017);
            double n2 = Math.Sin(x * 277.77 + y * 193.43 + z * 159.19 + groupId * 0.031);
            double n3 = Math.Sin(x * 521.21 + y * 389.37 + z * 271.57 + groupId * 0.047);
            double n4 = Math.Sin(x * 917.91 + y * 631.11 + z * 487.73 + groupId * 0.083);

            double n5 = HashNoise(point, center, radius, groupId);
            double n6 = HashNoise(point, center, radius * 0.47, groupId + 137);
            double n7 = HashNoise(point, center, radius * 0.23, groupId + 719);

            // Each weight set sums to 1, so smooth and hard each stay within [-1, 1]. Their mix
            // can reach ±1.4 and is clipped below.
            double smooth = (n1 * 0.30 + n2 * 0.27 + n3 * 0.23 + n4 * 0.20);
            double hard = (n5 * 0.42 + n6 * 0.35 + n7 * 0.23);

            double nn = smooth * 0.55 + hard * 0.85;

            if (nn > 1.0)
            {
                nn = 1.0;
            }

            if (nn < -1.0)
            {
                nn = -1.0;
            }

            return nn;
        }

        /// <summary>
        /// Hashes the scaled offset through three sines, keeps only their fractional parts and
        /// averages them. The mean in [0, 1) is then mapped to [-1, 1). A smaller radius argument
        /// makes the pattern finer.
        /// </summary>
        private static double HashNoise(Point3d point, Point3d center, double radius, int groupId)
        {
            double scale = Math.Max(radius, 0.0001);

            double x = (point.X - center.X) / scale;
            double y = (point.Y - center.Y) / scale;
            double z = (point.Z - center.Z) / scale;

            double v1 = Math.Sin(x * 127.1 + y * 311.7 + z * 74.7 + groupId * 17.13) * 43758.5453123;
            double v2 = Math.Sin(x * 269.5 + y * 183.3 + z * 246.1 + groupId * 31.71) * 24634.6345217;
            double v3 = Math.Sin(x * 113.5 + y * 271.9 + z * 124.6 + groupId * 47.37) * 13517.1982819;

            double mix = (Frac(v1) + Frac(v2) + Frac(v3)) / 3.0;

            return mix * 2.0 - 1.0;
        }

        private static double Clamp01(double value)
        {
            if (value < 0.0)
            {
                return 0.0;
            }

            if (value > 1.0)
            {
                return 1.0;
            }

            return value;
        }

        /// <summary>
        /// Takes the fractional part toward negative infinity, so -1.25 gives 0.75 and the result
        /// always lies in [0, 1).
        /// </summary>
        private static double Frac(double value)
        {
            return value - Math.Floor(value);
        }

        private static void UpdateOutputMesh()
        {
            if (WorkMesh == null)
            {
                OutputMesh = null;
                return;
            }

            // A separate copy is published so later stamps on WorkMesh do not alter a mesh already
            // handed downstream.
            Mesh mesh = WorkMesh.DuplicateMesh();
            mesh.Normals.ComputeNormals();
            OutputMesh = mesh;
        }

        /// <summary>
        /// Vertices whose coordinates round to the same tolerance cell share a group. With a cell
        /// of 0.001, x = 1.0004 and x = 1.0002 both give 1000, so those vertices are welded.
        /// Grouping is by cell, so two close points that straddle a rounding boundary stay apart.
        /// </summary>
        private static void BuildVertexGroups()
        {
            var groups = new Dictionary<string, List<int>>();

            for (int i = 0; i < WorkMesh.Vertices.Count; i++)
            {
                Point3d p = WorkMesh.Vertices.Point3dAt(i);
                string key = MakePointKey(p);

                List<int> group;

                if (!groups.TryGetValue(key, out group))
                {
                    group = new List<int>();
                    groups[key] = group;
                }

                group.Add(i);
            }

            // Group indices follow the dictionary's enumeration order, and every group holds at
            // least one vertex.
            VertexGroups = new List<int[]>();

            foreach (var pair in groups)
            {
                VertexGroups.Add(pair.Value.ToArray());
            }

            GroupPoints = new Point3d[VertexGroups.Count];
            GroupNormals = new Vector3d[VertexGroups.Count];

            UpdateGroupPoints();
            UpdateGroupNormals();
        }

        private static void UpdateGroupPoints()
        {
            if (VertexGroups == null)
            {
                return;
            }

            for (int i = 0; i < VertexGroups.Count; i++)
            {
                int[] group = VertexGroups[i];

                double sx = 0.0;
                double sy = 0.0;
                double sz = 0.0;

                for (int j = 0; j < group.Length; j++)
                {
                    Point3d p = WorkMesh.Vertices.Point3dAt(group[j]);
                    sx += p.X;
                    sy += p.Y;
                    sz += p.Z;
                }

                // Never divides by zero, because each group was created with its first vertex.
                double inv = 1.0 / group.Length;
                GroupPoints[i] = new Point3d(sx * inv, sy * inv, sz * inv);
            }
        }

        private static void UpdateGroupNormals()
        {
            if (VertexGroups == null)
            {
                return;
            }

            // Recomputes normals when the counts disagree, so the per-index lookup below lines up
            // with the vertices.
            if (WorkMesh.Normals.Count != WorkMesh.Vertices.Count)
            {
                WorkMesh.Normals.ComputeNormals();
            }

            for (int i = 0; i < VertexGroups.Count; i++)
            {
                int[] group = VertexGroups[i];

                Vector3d sum = Vector3d.Zero;

                for (int j = 0; j < group.Length; j++)
                {
                    int vi = group[j];

                    if (vi < 0 || vi >= WorkMesh.Normals.Count)
                    {
                        continue;
                    }

                    sum += (Vector3d)WorkMesh.Normals[vi];
                }

                // A group whose normals cancel or are missing falls back to +Z rather than an
                // unusable zero vector.
                if (!sum.Unitize())
                {
                    sum = Vector3d.ZAxis;
                }

                GroupNormals[i] = sum;
            }
        }

        /// <summary>
        /// Returns the ids of groups whose tree entries fall inside the axis-aligned cube of
        /// half-size radius around the centre. Callers filter by distance themselves, and the list
        /// is empty when no tree exists.
        /// </summary>
        private static List<int> SearchGroups(Point3d centerPoint, double radius)
        {
            List<int> groupIds = new List<int>();

            if (GroupTree == null)
            {
                return groupIds;
            }

            BoundingBox box = new BoundingBox(
                new Point3d(centerPoint.X - radius, centerPoint.Y - radius, centerPoint.Z - radius),
                new Point3d(centerPoint.X + radius, centerPoint.Y + radius, centerPoint.Z + radius));

            GroupTree.Search(box, delegate(object sender, RTreeEventArgs args)
            {
                groupIds.Add(args.Id);
            });

            return groupIds;
        }

        private static void RebuildGroupTree()
        {
            // A fresh tree replaces the old one. Each centroid is inserted with its group index as
            // id, which SearchGroups hands back through args.Id.
            GroupTree = new RTree();

            if (GroupPoints == null)
            {
                return;
            }

            for (int i = 0; i < GroupPoints.Length; i++)
            {
                GroupTree.Insert(GroupPoints[i], i);
            }
        }

        /// <summary>
        /// Quantises each coordinate by GroupTolerance into a text key. With a cell of 0.001, a
        /// point at 0.00049 rounds to 0 and gets the same key as the origin.
        /// </summary>
        private static string MakePointKey(Point3d point)
        {
            long x = (long)Math.Round(point.X / GroupTolerance);
            long y = (long)Math.Round(point.Y / GroupTolerance);
            long z = (long)Math.Round(point.Z / GroupTolerance);

            return x.ToString() + "_" + y.ToString() + "_" + z.ToString();
        }
    }
}

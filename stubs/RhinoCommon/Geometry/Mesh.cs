// Stand-in for Rhino's Rhino.Geometry.Mesh: vertex, face and normal lists; topology is read off shared
// vertex positions.
using System;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c)
        {
        }

        public MeshFace(int a, int b, int c, int d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsQuad => C != D;
    }

    public class MeshVertexList
    {
        internal readonly List<Point3d> Points = new List<Point3d>();

        public int Count => Points.Count;

        public int Capacity
        {
            get => Points.Capacity;
            set => Points.Capacity = value;
        }

        /// <summary>
        /// The indexer only reads here, whereas Rhino's MeshVertexList indexer can also set a
        /// vertex.
        /// </summary>
        public Point3f this[int index] => new Point3f((float)Points[index].X, (float)Points[index].Y, (float)Points[index].Z);

        public int Add(Point3d vertex)
        {
            Points.Add(vertex);
            return Points.Count - 1;
        }

        public Point3d Point3dAt(int index) => Points[index];

        public bool SetVertex(int index, float x, float y, float z) => SetVertex(index, (double)x, y, z);

        public bool SetVertex(int index, double x, double y, double z)
        {
            Points[index] = new Point3d(x, y, z);
            return true;
        }

        internal Mesh Owner;

        public int CullUnused()
        {
            int before = Count;
            Owner.Compact();
            return before - Count;
        }
    }

    public class MeshFaceList
    {
        internal readonly List<MeshFace> Faces = new List<MeshFace>();

        public int Count => Faces.Count;

        public MeshFace this[int index] => Faces[index];

        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));

        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));

        public int AddFace(MeshFace face)
        {
            Faces.Add(face);
            return Faces.Count - 1;
        }

        // Removes faces that use one vertex twice (a quad with C equal to D is a triangle).
        public int CullDegenerateFaces()
        {
            return Faces.RemoveAll(f => f.A == f.B || f.B == f.C || f.A == f.C || (f.IsQuad && (f.D == f.A || f.D == f.B)));
        }
    }

    public class MeshVertexNormalList
    {
        private readonly Mesh mesh;
        internal readonly List<Vector3d> Normals = new List<Vector3d>();

        internal MeshVertexNormalList(Mesh mesh)
        {
            this.mesh = mesh;
        }

        public int Count => Normals.Count;

        public Vector3f this[int index] => new Vector3f((float)Normals[index].X, (float)Normals[index].Y, (float)Normals[index].Z);

        // Each vertex normal is the sum of its faces' area-weighted normals, unitized.
        public bool ComputeNormals()
        {
            var sums = new Vector3d[mesh.Vertices.Count];
            foreach (MeshFace f in mesh.Faces.Faces)
            {
                var p = mesh.Vertices.Points;
                Vector3d n = Mesh.FaceNormal(p, f);
                foreach (int v in new[] { f.A, f.B, f.C, f.D }.Distinct())
                    sums[v] += n;
            }
            Normals.Clear();
            foreach (Vector3d s in sums)
            {
                Vector3d n = s;
                n.Unitize();
                Normals.Add(n);
            }
            return true;
        }
    }

    public class MeshFaceNormalList
    {
        private readonly Mesh mesh;
        internal readonly List<Vector3d> Normals = new List<Vector3d>();

        internal MeshFaceNormalList(Mesh mesh)
        {
            this.mesh = mesh;
        }

        public Vector3f this[int index] => new Vector3f((float)Normals[index].X, (float)Normals[index].Y, (float)Normals[index].Z);

        public bool ComputeFaceNormals()
        {
            Normals.Clear();
            var p = mesh.Vertices.Points;
            foreach (MeshFace f in mesh.Faces.Faces)
            {
                Vector3d n = Mesh.FaceNormal(p, f);
                n.Unitize();
                Normals.Add(n);
            }
            return true;
        }
    }

    /// <summary>
    /// Carries only the point and the face index, whereas Rhino's MeshPoint also gives the mesh and
    /// the face parameters.
    /// </summary>
    public class MeshPoint
    {
        internal MeshPoint(Point3d point, int faceIndex)
        {
            Point = point;
            FaceIndex = faceIndex;
        }

        public Point3d Point { get; }
        public int FaceIndex { get; }
    }

    public class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList { Owner = this };
            Faces = new MeshFaceList();
            Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this);
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshFaceNormalList FaceNormals { get; }

        public Collections.MeshTopologyVertexList TopologyVertices => new Collections.MeshTopologyVertexList(this);

        public Collections.MeshTopologyEdgeList TopologyEdges => new Collections.MeshTopologyEdgeList(this, TopologyVertices);

        /// <summary>
        /// Checks only that a face exists and that every corner index is in range, whereas Rhino's
        /// IsValid also checks further parts such as the counts of the normal lists.
        /// </summary>
        public override bool IsValid => Faces.Count > 0 && Faces.Faces.All(f => new[] { f.A, f.B, f.C, f.D }.All(i => i >= 0 && i < Vertices.Count));

        // Not unitized: a quad's diagonals crossed, a triangle's two edges from A.
        internal static Vector3d FaceNormal(List<Point3d> p, MeshFace f) => f.IsQuad
            ? Vector3d.CrossProduct(p[f.C] - p[f.A], p[f.D] - p[f.B])
            : Vector3d.CrossProduct(p[f.B] - p[f.A], p[f.C] - p[f.A]);

        // Triangles, quads split along A-C.
        internal IEnumerable<Point3d[]> Triangles()
        {
            var p = Vertices.Points;
            foreach (MeshFace f in Faces.Faces)
            {
                yield return new[] { p[f.A], p[f.B], p[f.C] };
                if (f.IsQuad)
                    yield return new[] { p[f.A], p[f.C], p[f.D] };
            }
        }

        // Every edge, with vertices welded by position, is shared by exactly two faces.
        public bool IsClosed => Faces.Count > 0 && Triangulation.NakedEdges(Triangles().ToList()).Count == 0;

        // Turns faces so that neighbours run their shared edges in opposite directions, spreading from the
        // first face of each connected piece.
        public int UnifyNormals()
        {
            var faces = Faces.Faces;
            var byEdge = new Dictionary<(int, int), List<int>>();
            int[] Ring(MeshFace f) => f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
            for (int i = 0; i < faces.Count; i++)
            {
                int[] r = Ring(faces[i]);
                for (int k = 0; k < r.Length; k++)
                {
                    var key = (Math.Min(r[k], r[(k + 1) % r.Length]), Math.Max(r[k], r[(k + 1) % r.Length]));
                    if (!byEdge.TryGetValue(key, out var list))
                        byEdge[key] = list = new List<int>();
                    list.Add(i);
                }
            }
            bool Runs(int[] r, int a, int b) => Enumerable.Range(0, r.Length).Any(k => r[k] == a && r[(k + 1) % r.Length] == b);
            var done = new bool[faces.Count];
            int flipped = 0;
            for (int start = 0; start < faces.Count; start++)
            {
                if (done[start])
                    continue;
                done[start] = true;
                var queue = new Queue<int>();
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    int[] r = Ring(faces[queue.Dequeue()]);
                    for (int k = 0; k < r.Length; k++)
                    {
                        int a = r[k], b = r[(k + 1) % r.Length];
                        foreach (int n in byEdge[(Math.Min(a, b), Math.Max(a, b))])
                        {
                            if (done[n])
                                continue;
                            done[n] = true;
                            if (Runs(Ring(faces[n]), a, b))
                            {
                                MeshFace f = faces[n];
                                faces[n] = f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B);
                                flipped++;
                            }
                            queue.Enqueue(n);
                        }
                    }
                }
            }
            if (flipped > 0 && Normals.Count > 0)
                Normals.ComputeNormals();
            return flipped;
        }

        // The nearest point on the faces within maxDistance (any distance when it is 0 or less); null if none.
        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maxDistance)
        {
            Point3d best = Point3d.Unset;
            int bestFace = -1, face = 0;
            double bestDistance = maxDistance > 0 ? maxDistance : double.MaxValue;
            foreach (MeshFace f in Faces.Faces)
            {
                var p = Vertices.Points;
                var tris = f.IsQuad ? new[] { new[] { p[f.A], p[f.B], p[f.C] }, new[] { p[f.A], p[f.C], p[f.D] } } : new[] { new[] { p[f.A], p[f.B], p[f.C] } };
                foreach (Point3d[] t in tris)
                {
                    Point3d q = Triangulation.ClosestPoint(t, testPoint);
                    double d = q.DistanceTo(testPoint);
                    if (d <= bestDistance)
                    {
                        bestDistance = d;
                        best = q;
                        bestFace = face;
                    }
                }
                face++;
            }
            return bestFace < 0 ? null : new MeshPoint(best, bestFace);
        }

        public Polyline[] GetNakedEdges() =>
            Triangulation.Chain(Triangulation.NakedEdges(Triangles().ToList()), RhinoMath.ZeroTolerance).ToArray();

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.Vertices.Points.AddRange(Vertices.Points);
            copy.Faces.Faces.AddRange(Faces.Faces);
            copy.Normals.Normals.AddRange(Normals.Normals);
            copy.FaceNormals.Normals.AddRange(FaceNormals.Normals);
            return copy;
        }

        public override GeometryBase Duplicate() => DuplicateMesh();

        // Drops the vertices no face uses.
        public bool Compact()
        {
            var used = Faces.Faces.SelectMany(f => new[] { f.A, f.B, f.C, f.D }).Distinct().OrderBy(i => i).ToList();
            if (used.Count == Vertices.Count)
                return true;
            var map = new Dictionary<int, int>();
            for (int i = 0; i < used.Count; i++)
                map[used[i]] = i;
            var points = used.Select(i => Vertices.Points[i]).ToList();
            var normals = Normals.Count == Vertices.Count ? used.Select(i => Normals.Normals[i]).ToList() : new List<Vector3d>();
            var faces = Faces.Faces.Select(f => new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D])).ToList();
            Vertices.Points.Clear();
            Vertices.Points.AddRange(points);
            Normals.Normals.Clear();
            Normals.Normals.AddRange(normals);
            Faces.Faces.Clear();
            Faces.Faces.AddRange(faces);
            return true;
        }

        // Pieces of faces joined through shared vertex positions.
        public Mesh[] SplitDisjointPieces()
        {
            var weld = Vertices.Points.Select(p => (p.X, p.Y, p.Z)).ToList();
            var owner = new Dictionary<(double, double, double), int>();
            var parent = Enumerable.Range(0, Faces.Count).ToArray();
            int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
            for (int f = 0; f < Faces.Count; f++)
            {
                MeshFace face = Faces[f];
                foreach (int v in new[] { face.A, face.B, face.C, face.D })
                {
                    if (owner.TryGetValue(weld[v], out int other))
                        parent[Find(f)] = Find(other);
                    else
                        owner[weld[v]] = f;
                }
            }
            return Enumerable.Range(0, Faces.Count).GroupBy(Find).Select(g =>
            {
                var piece = new Mesh();
                piece.Vertices.Points.AddRange(Vertices.Points);
                piece.Faces.Faces.AddRange(g.Select(f => Faces[f]));
                piece.Compact();
                return piece;
            }).ToArray();
        }

        internal override bool Morph(SpaceMorph morph)
        {
            for (int i = 0; i < Vertices.Count; i++)
                Vertices.Points[i] = morph.MorphPoint(Vertices.Points[i]);
            if (Normals.Count > 0)
                Normals.ComputeNormals();
            return true;
        }

        /// <summary>
        /// Vertex normals are recomputed from the moved faces and face normals stay as they were,
        /// whereas Rhino transforms both normal lists along with the vertices.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++)
                Vertices.Points[i] = xform * Vertices.Points[i];
            if (Normals.Count > 0)
                Normals.ComputeNormals();
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices.Points);

        public override string ToString() => "Mesh (" + Vertices.Count + " vertices, " + Faces.Count + " faces)";
    }
}

// Stand-in for Rhino's mesh topology lists (Rhino.Geometry.Collections) and Rhino.IndexPair: vertices welded
// by position, edges between them with the faces that use each.
using System.Collections.Generic;
using System.Linq;

namespace Rhino
{
    public struct IndexPair
    {
        public IndexPair(int i, int j)
        {
            I = i;
            J = j;
        }

        public int I { get; set; }
        public int J { get; set; }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshTopologyVertexList
    {
        internal readonly List<Point3d> Points = new List<Point3d>();
        internal readonly int[] OfVertex;

        internal MeshTopologyVertexList(Mesh mesh)
        {
            var index = new Dictionary<(double, double, double), int>();
            OfVertex = new int[mesh.Vertices.Count];
            for (int v = 0; v < mesh.Vertices.Count; v++)
            {
                Point3d p = mesh.Vertices.Point3dAt(v);
                if (!index.TryGetValue((p.X, p.Y, p.Z), out int t))
                {
                    index[(p.X, p.Y, p.Z)] = t = Points.Count;
                    Points.Add(p);
                }
                OfVertex[v] = t;
            }
        }

        public int Count => Points.Count;

        /// <summary>
        /// Read-only in this stub, unlike Rhino, whose indexer can also set a location and so moves
        /// every mesh vertex welded into that topology vertex.
        /// </summary>
        public Point3f this[int index] => new Point3f((float)Points[index].X, (float)Points[index].Y, (float)Points[index].Z);
    }

    public class MeshTopologyEdgeList
    {
        private readonly List<IndexPair> ends = new List<IndexPair>();
        private readonly List<List<int>> faces = new List<List<int>>();

        internal MeshTopologyEdgeList(Mesh mesh, MeshTopologyVertexList vertices)
        {
            var index = new Dictionary<(int, int), int>();
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                MeshFace face = mesh.Faces[f];
                int[] ring = (face.IsQuad ? new[] { face.A, face.B, face.C, face.D } : new[] { face.A, face.B, face.C }).Select(v => vertices.OfVertex[v]).ToArray();
                for (int k = 0; k < ring.Length; k++)
                {
                    int a = ring[k], b = ring[(k + 1) % ring.Length];
                    if (a == b)
                        continue;
                    var key = (System.Math.Min(a, b), System.Math.Max(a, b));
                    if (!index.TryGetValue(key, out int e))
                    {
                        index[key] = e = ends.Count;
                        ends.Add(new IndexPair(key.Item1, key.Item2));
                        faces.Add(new List<int>());
                    }
                    faces[e].Add(f);
                }
            }
        }

        public int Count => ends.Count;

        public int[] GetConnectedFaces(int topologyEdgeIndex) => faces[topologyEdgeIndex].ToArray();

        public IndexPair GetTopologyVertices(int topologyEdgeIndex) => ends[topologyEdgeIndex];
    }
}

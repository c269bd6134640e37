// Stand-in for Rhino's Rhino.Geometry.Unroller, for planar faces: each face is laid into World XY from its own
// plane, and the following dots go with the face nearest them. A face that is not planar stops the unroll.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Each face is laid into World XY on its own, so flattened faces may overlap, and a curved
    /// face gives nothing; Rhino's Unroller keeps joined faces edge to edge and flattens
    /// developable curved faces too.
    /// </summary>
    public class Unroller
    {
        private readonly Brep brep;
        private readonly List<TextDot> dots = new List<TextDot>();

        public Unroller(Brep brep)
        {
            this.brep = brep;
        }

        public bool ExplodeOutput { get; set; }

        public int AddFollowingGeometry(TextDot dot)
        {
            dots.Add(dot);
            return dots.Count - 1;
        }

        public Brep[] PerformUnroll(out Curve[] unrolledCurves, out Point3d[] unrolledPoints, out TextDot[] unrolledDots)
        {
            unrolledCurves = new Curve[0];
            unrolledPoints = new Point3d[0];
            unrolledDots = new TextDot[0];
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            var moves = new List<Transform>();
            foreach (BrepFace face in brep.FaceList)
            {
                if (!face.TryGetPlane(out Plane plane, tolerance))
                    return new Brep[0];
                moves.Add(Transform.PlaneToPlane(plane, Plane.WorldXY));
            }
            var flat = brep.FaceList.Select((f, i) =>
            {
                var b = new Brep(f.Copy());
                b.Transform(moves[i]);
                return b;
            }).ToList();
            unrolledDots = dots.Select(d =>
            {
                int nearest = Enumerable.Range(0, brep.FaceList.Count).OrderBy(i => brep.FaceList[i].Triangles.Min(t => Triangulation.ClosestPoint(t, d.Point).DistanceTo(d.Point))).First();
                return new TextDot(d.Text, moves[nearest] * d.Point);
            }).ToArray();
            if (ExplodeOutput || flat.Count == 1)
                return flat.ToArray();
            var joined = new Brep();
            foreach (Brep b in flat)
                joined.Append(b);
            return new[] { joined };
        }
    }
}

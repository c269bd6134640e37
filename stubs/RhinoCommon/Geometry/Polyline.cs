// Stand-in for Rhino's Rhino.Geometry.Polyline: a list of points.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public class Polyline : List<Point3d>
    {
        public Polyline()
        {
        }

        public Polyline(int initialCapacity) : base(initialCapacity)
        {
        }

        public Polyline(IEnumerable<Point3d> points) : base(points)
        {
        }

        public bool IsValid => Count >= 2 && TrueForAll(p => p.IsValid) && Length > 0;

        public bool IsClosed
        {
            get { return Count > 2 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance; }
        }

        public double Length
        {
            get
            {
                double length = 0.0;
                for (int i = 1; i < Count; i++)
                    length += this[i - 1].DistanceTo(this[i]);
                return length;
            }
        }
    }
}

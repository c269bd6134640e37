// Stand-in for Rhino's Rhino.Geometry.PolylineCurve: a curve that keeps its vertices.
using System.Collections.Generic;
using System.Globalization;

namespace Rhino.Geometry
{
    public class PolylineCurve : Curve
    {
        private readonly Polyline points;

        public PolylineCurve(IEnumerable<Point3d> points)
        {
            this.points = new Polyline(points);
        }

        public override bool IsValid
        {
            get { return points.Count >= 2 && points.Length > RhinoMath.ZeroTolerance; }
        }

        public override double GetLength()
        {
            return points.Length;
        }

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(points);
            return true;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Polyline Curve ({0} points, length {1:0.###}, {2} to {3})",
                points.Count, points.Length, points.Count > 0 ? points[0] : default, points.Count > 0 ? points[points.Count - 1] : default);
        }
    }
}

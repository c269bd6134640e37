// Stand-in for Rhino's Rhino.Geometry.AreaMassProperties: area and centroid of a closed planar curve.
namespace Rhino.Geometry
{
    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }

        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed || !closedPlanarCurve.TryGetPlane(out Plane plane, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance))
                return null;
            var path = Planar.ToPath(closedPlanarCurve, plane);
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i < path.Count; i++)
            {
                var p = path[i];
                var q = path[(i + 1) % path.Count];
                double cross = p.x * q.y - q.x * p.y;
                a += cross;
                cx += (p.x + q.x) * cross;
                cy += (p.y + q.y) * cross;
            }
            if (a == 0)
                return null;
            return new AreaMassProperties { Area = System.Math.Abs(a / 2), Centroid = plane.PointAt(cx / (3 * a), cy / (3 * a)) };
        }
    }
}

// Stand-in for Rhino's Rhino.Geometry.Line: a segment between two points.
namespace Rhino.Geometry
{
    public struct Line
    {
        public Line(Point3d from, Point3d to)
        {
            From = from;
            To = to;
        }

        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public bool IsValid => From.IsValid && To.IsValid && From != To;

        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);

        public Point3d PointAt(double t) => From + (To - From) * t;

        // The distance to the segment's nearest point.
        public double DistanceTo(Point3d point)
        {
            Vector3d v = To - From;
            double l2 = v * v;
            // Always measured to the finite segment; Rhino's DistanceTo takes a flag that chooses
            // segment or infinite line.
            double t = l2 <= 0 ? 0 : System.Math.Max(0, System.Math.Min(1, ((point - From) * v) / l2));
            return PointAt(t).DistanceTo(point);
        }

        public double MinimumDistanceTo(Point3d point) => DistanceTo(point);

        public override string ToString() => "Line (" + From + " to " + To + ")";
    }
}

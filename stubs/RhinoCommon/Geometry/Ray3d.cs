// Stand-in for Rhino's Rhino.Geometry.Ray3d: a position and a direction.
namespace Rhino.Geometry
{
    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction)
        {
            Position = position;
            Direction = direction;
        }

        public Point3d Position { get; }
        public Vector3d Direction { get; }

        public Point3d PointAt(double t) => Position + Direction * t;
    }
}

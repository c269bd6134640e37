// Stand-in for Rhino's Rhino.Geometry.GeometryBase: geometry that can be moved and boxed.
namespace Rhino.Geometry
{
    public abstract partial class GeometryBase : Runtime.CommonObject
    {
        public abstract bool IsValid { get; }

        public abstract bool Transform(Transform xform);

        public abstract BoundingBox GetBoundingBox(bool accurate);

        public abstract GeometryBase Duplicate();
    }
}

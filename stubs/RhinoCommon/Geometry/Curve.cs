// Stand-in for Rhino's Rhino.Geometry.Curve: the base of every curve.
namespace Rhino.Geometry
{
    public abstract class Curve
    {
        public abstract bool IsValid { get; }

        public abstract double GetLength();

        public virtual bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            return false;
        }
    }
}

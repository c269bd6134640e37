// Stand-in for Rhino's Rhino.RhinoMath: the constants src/ reads.
namespace Rhino
{
    public static class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386963e-10;
    }
}

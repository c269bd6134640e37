// Stand-in for Rhino's Rhino.RhinoDoc: one active document with Rhino's default tolerances.
namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        public double ModelAngleToleranceRadians { get; set; } = RhinoMath.ToRadians(1.0);
    }
}

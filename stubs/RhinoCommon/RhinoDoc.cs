// Stand-in for Rhino's Rhino.RhinoDoc: one active document with Rhino's default model tolerance.
namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

        public double ModelAbsoluteTolerance { get; set; } = 0.001;
    }
}

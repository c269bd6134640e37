// Stand-in for Rhino's Rhino.RhinoDoc: one active document with Rhino's default tolerances and an object table.
namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        public double ModelAngleToleranceRadians { get; set; } = RhinoMath.ToRadians(1.0);

        public DocObjects.ObjectTable Objects { get; } = new DocObjects.ObjectTable();

        public DocObjects.Tables.ViewTable Views { get; } = new DocObjects.Tables.ViewTable();
    }
}

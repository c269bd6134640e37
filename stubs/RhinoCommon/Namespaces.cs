// Stand-in for a RhinoCommon namespace that src/ opens with `using` but draws nothing from: it holds one of
// Rhino's types, without members until a joined file calls one.
namespace Rhino.Collections
{
    public class Point3dList : System.Collections.Generic.List<Geometry.Point3d>
    {
    }
}

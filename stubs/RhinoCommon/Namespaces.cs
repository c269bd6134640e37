// Stand-ins for RhinoCommon namespaces that src/ opens with `using` but draws nothing from yet.
// Each holds one of Rhino's types, without members until a joined file calls one.
namespace Rhino.Display
{
    public class DisplayMaterial
    {
    }
}

namespace Rhino.Collections
{
    public class Point3dList : System.Collections.Generic.List<Geometry.Point3d>
    {
    }
}

// Stand-in for Rhino's Rhino.Runtime.CommonObject: the root of RhinoCommon's geometry classes.
namespace Rhino.Runtime
{
    public abstract class CommonObject
    {
    }
}

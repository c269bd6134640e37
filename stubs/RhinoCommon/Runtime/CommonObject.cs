// Stand-in for Rhino's Rhino.Runtime.CommonObject: the root of RhinoCommon's geometry classes.
namespace Rhino.Runtime
{
    public abstract class CommonObject : System.IDisposable
    {
        // The stand-in's objects hold no native memory: there is nothing to free.
        public void Dispose()
        {
        }
    }
}

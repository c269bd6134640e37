// Stand-in for Grasshopper's Grasshopper.Kernel.GH_AssemblyPriority: a plug-in's load hook.
namespace Grasshopper.Kernel
{
    public enum GH_LoadingInstruction
    {
        Proceed,
        Abort
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }
}

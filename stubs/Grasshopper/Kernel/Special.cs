// Stand-in for Grasshopper's Grasshopper.Kernel.Special namespace, which src/ opens but draws nothing from yet.
namespace Grasshopper.Kernel.Special
{
    /// <summary>
    /// Empty here, unlike Grasshopper's group object, which has members of its own.
    /// </summary>
    public class GH_Group
    {
    }
}

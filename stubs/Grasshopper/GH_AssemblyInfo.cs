// Stand-in for Grasshopper's Grasshopper.Kernel.GH_AssemblyInfo: what a plug-in says of itself.
using System.Drawing;

namespace Grasshopper.Kernel
{
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => string.Empty;
        public virtual Bitmap Icon => null;
        public virtual string Description => string.Empty;
        public virtual string AssemblyName => string.Empty;
        public virtual string AuthorName => string.Empty;
        public virtual string AuthorContact => string.Empty;
    }
}

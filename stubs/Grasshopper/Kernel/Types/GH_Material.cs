// Stand-in for Grasshopper's GH_Material: goo that holds a preview material.
using Rhino.Display;

namespace Grasshopper.Kernel.Types
{
    public class GH_Material : GH_Goo<DisplayMaterial>
    {
        public GH_Material(DisplayMaterial material)
        {
            Value = material;
        }

        public override string TypeName => "Material";
    }
}

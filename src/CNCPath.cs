/*
 * Supplies the plugin metadata Grasshopper reads from the assembly and, at load time, registers
 * the icon, short name and symbol for the "CNC.Path" category that the components use.
 */
namespace CncPath
{
    using System.Drawing;
    using Grasshopper.Kernel;
    using Grasshopper;

    public class CNCPathInfo : GH_AssemblyInfo
    {
        public override string Name
        {
            get { return "CNCPath"; }
        }

        public override Bitmap Icon
        {
            get { return IconLoader.LoadPlugin(); }
        }

        public override string Description
        {
            get { return "CNCPath tools for Rhino and Grasshopper."; }
        }

        public override string AssemblyName
        {
            get { return "CNCPath"; }
        }

        public override string AuthorName
        {
            get { return "Sample Author"; }
        }

        public override string AuthorContact
        {
            get { return ""; }
        }
    }

    /// <summary>
    /// Runs once when Grasshopper loads the assembly, before the components appear.
    /// </summary>
    public class CNCPathPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            // Any failure while registering the category is swallowed, so loading always proceeds;
            // the icon is added only when one loads.
            try
            {
                Bitmap icon = IconLoader.LoadPlugin();
                if (icon != null)
                    Instances.ComponentServer.AddCategoryIcon("CNC.Path", icon);

                Instances.ComponentServer.AddCategoryShortName("CNC.Path", "CNC");
                Instances.ComponentServer.AddCategorySymbolName("CNC.Path", 'C');
            }
            catch { }

            return GH_LoadingInstruction.Proceed;
        }
    }
}

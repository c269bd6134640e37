// Stand-in for Grasshopper's Grasshopper.Instances and its component server: keeps what plug-ins set for their tab.
using System.Collections.Generic;
using System.Drawing;

namespace Grasshopper
{
    public static class Instances
    {
        public static Kernel.GH_ComponentServer ComponentServer { get; } = new Kernel.GH_ComponentServer();
    }
}

namespace Grasshopper.Kernel
{
    public class GH_ComponentServer
    {
        private readonly Dictionary<string, Bitmap> icons = new Dictionary<string, Bitmap>();
        private readonly Dictionary<string, string> shortNames = new Dictionary<string, string>();
        private readonly Dictionary<string, char> symbols = new Dictionary<string, char>();

        public void AddCategoryIcon(string category, Bitmap icon) => icons[category] = icon;
        public void AddCategoryShortName(string category, string shortName) => shortNames[category] = shortName;
        public void AddCategorySymbolName(string category, char symbol) => symbols[category] = symbol;

        public string GetCategoryShortName(string category) => shortNames.TryGetValue(category, out string name) ? name : category;
        public char GetCategorySymbolName(string category) => symbols.TryGetValue(category, out char symbol) ? symbol : '\0';
    }
}

// Stand-in for Rhino's Rhino.Display.DisplayMaterial: a preview material's colour and its texture file.
namespace Rhino.Display
{
    public class DisplayMaterial
    {
        public DisplayMaterial(System.Drawing.Color diffuse)
        {
            Diffuse = diffuse;
        }

        public System.Drawing.Color Diffuse { get; set; }

        public string BitmapTexture { get; private set; }

        public bool SetBitmapTexture(string filename, bool front)
        {
            if (!System.IO.File.Exists(filename))
                return false;
            BitmapTexture = filename;
            return true;
        }
    }
}

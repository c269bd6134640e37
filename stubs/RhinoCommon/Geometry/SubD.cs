// Stand-in for Rhino's Rhino.Geometry.SubD: a subdivision kernel is beyond the stand-in, so nothing makes one;
// the type is there for the files that test for it.
namespace Rhino.Geometry
{
    public class SubDToBrepOptions
    {
        public static SubDToBrepOptions Default { get; } = new SubDToBrepOptions();
    }

    public abstract class SubD : GeometryBase
    {
        public abstract Brep ToBrep(SubDToBrepOptions options);

        public Brep ToBrep() => ToBrep(SubDToBrepOptions.Default);
    }
}

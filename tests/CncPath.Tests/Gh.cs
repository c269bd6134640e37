using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CncPath.Example;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace CncPath.Tests
{
    // The example's host path: load the built plug-in, create its components, set inputs, solve, read outputs.
    internal static class Gh
    {
        public static Host Load() => Host.Load(Path.Combine(AppContext.BaseDirectory, "CNCPath.dll"));

        public static GH_Component Create(string name, out Host host)
        {
            host = Load();
            return host.Component(name);
        }

        public static List<IGH_Goo> Out(GH_Component c, string name) =>
            c.Params.Output.First(p => p.Name == name).VolatileData.AllData(false).ToList();

        public static List<T> Values<T>(GH_Component c, string name) =>
            Out(c, name).Select(g => { T v = default; g.CastTo(ref v); return v; }).ToList();

        public static List<Polyline> Polylines(GH_Component c, string name) =>
            Values<Curve>(c, name).Select(crv => { crv.TryGetPolyline(out Polyline pl); return pl; }).ToList();

        public static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), "cncpath-" + Guid.NewGuid().ToString("N") + extension);
    }
}

// Stand-in for Grasshopper's Grasshopper.Kernel.Data.GH_Structure<T>: a tree of branches, each a list under a path.
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public class GH_Structure<T> where T : IGH_Goo
    {
        private readonly SortedDictionary<GH_Path, List<T>> branches = new SortedDictionary<GH_Path, List<T>>();

        public IList<GH_Path> Paths => branches.Keys.ToList();

        public IList<List<T>> Branches => branches.Values.ToList();

        public int PathCount => branches.Count;

        public int DataCount => branches.Values.Sum(b => b.Count);

        public bool IsEmpty => DataCount == 0;

        public GH_Path get_Path(int index) => Paths[index];

        public List<T> get_Branch(int index) => Branches[index];

        public List<T> get_Branch(GH_Path path) => branches.TryGetValue(path, out List<T> branch) ? branch : null;

        public List<T> EnsurePath(GH_Path path)
        {
            if (!branches.TryGetValue(path, out List<T> branch))
                branches[path] = branch = new List<T>();
            return branch;
        }

        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);

        public IEnumerable<T> AllData(bool skipNulls) => branches.Values.SelectMany(b => b).Where(d => !skipNulls || d != null);

        public void Clear() => branches.Clear();
    }
}

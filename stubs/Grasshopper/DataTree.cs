// Stand-in for Grasshopper's Grasshopper.DataTree<T>: typed branches under paths, as scripts and components build them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;

namespace Grasshopper.Kernel.Data
{
    public interface IGH_DataTree
    {
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
    }
}

namespace Grasshopper
{
    public class DataTree<T> : IGH_DataTree
    {
        private readonly SortedDictionary<GH_Path, List<T>> branches = new SortedDictionary<GH_Path, List<T>>();

        public IList<GH_Path> Paths => branches.Keys.ToList();

        public IList get_Branch(GH_Path path) => branches.TryGetValue(path, out List<T> branch) ? branch : null;

        public int BranchCount => branches.Count;

        public GH_Path Path(int index) => branches.Keys.ElementAt(index);

        public List<T> Branch(int index) => branches.Values.ElementAt(index);

        public void Add(T data, GH_Path path)
        {
            if (!branches.TryGetValue(path, out List<T> branch))
                branches[path] = branch = new List<T>();
            branch.Add(data);
        }
    }
}

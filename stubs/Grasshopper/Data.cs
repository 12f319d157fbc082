// Stand-in for Grasshopper, not the real program: data trees, paths and the goo types that BoxFish
// calls, written from its calls. See README.md.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Data
{
    /// <summary>A branch address such as {0;1}. Paths sort by their indices left to right, a shorter
    /// path first when it is the start of the longer.</summary>
    public class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        public GH_Path(params int[] indices) { Indices = indices.ToArray(); }
        public GH_Path(GH_Path other) : this(other.Indices) { }

        public int[] Indices { get; }
        public int Length => Indices.Length;

        public GH_Path AppendElement(int element) => new GH_Path(Indices.Concat(new[] { element }).ToArray());

        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
                if (Indices[i] != other.Indices[i]) return Indices[i].CompareTo(other.Indices[i]);
            return Length.CompareTo(other.Length);
        }

        public bool Equals(GH_Path other) => other is object && CompareTo(other) == 0;
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        int DataCount { get; }
    }

    /// <summary>A tree of branches kept in path order.</summary>
    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly SortedList<GH_Path, List<T>> branches = new SortedList<GH_Path, List<T>>();

        public IList<GH_Path> Paths => branches.Keys;
        public IList<List<T>> Branches => branches.Values;
        public int PathCount => branches.Count;
        public int DataCount => branches.Values.Sum(b => b.Count);

        public List<T> get_Branch(int index) => branches.Values[index];
        public List<T> get_Branch(GH_Path path) => branches.TryGetValue(path, out var branch) ? branch : null;
        public GH_Path get_Path(int index) => branches.Keys[index];
        public List<T> get_DataList(GH_Path path) => get_Branch(path) ?? new List<T>();

        public List<T> EnsurePath(GH_Path path)
        {
            if (!branches.TryGetValue(path, out var branch)) branches.Add(path, branch = new List<T>());
            return branch;
        }

        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public void Clear() => branches.Clear();
        public List<T> FlattenData() => branches.Values.SelectMany(b => b).ToList();
        public IEnumerable<T> AllData(bool skipNulls) => FlattenData().Where(x => !skipNulls || x != null);

        public GH_Structure<T> Duplicate()
        {
            var copy = new GH_Structure<T>();
            foreach (var pair in branches) copy.AppendRange(pair.Value, pair.Key);
            return copy;
        }

        /// <summary>Appends every branch of other to the branch of the same path.</summary>
        public void MergeStructure(GH_Structure<T> other)
        {
            foreach (var pair in other.branches) AppendRange(pair.Value, pair.Key);
        }
    }
}

namespace Grasshopper
{
    /// <summary>A tree of branches kept in path order, as the scripting side of Grasshopper uses it.</summary>
    public class DataTree<T>
    {
        private readonly SortedList<GH_Path, List<T>> branches = new SortedList<GH_Path, List<T>>();

        public int BranchCount => branches.Count;
        public IList<List<T>> Branches => branches.Values;
        public void Add(T data, GH_Path path)
        {
            if (!branches.TryGetValue(path, out var branch)) branches.Add(path, branch = new List<T>());
            branch.Add(data);
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
    }

    /// <summary>Wraps one value. Keeps reference identity: there is no Equals override.</summary>
    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo(T value) { Value = value; }
        public T Value { get; set; }
        public virtual bool IsValid => Value != null;
        public override string ToString() => Value?.ToString() ?? "<null>";
    }

    public class GH_Point : GH_Goo<Point3d>
    {
        public GH_Point(Point3d value) : base(value) { }
        public GH_Point(GH_Point other) : base(other.Value) { }
        public override bool IsValid => Value.IsValid;
    }

    public class GH_Vector : GH_Goo<Vector3d>
    {
        public GH_Vector(Vector3d value) : base(value) { }
    }

    public class GH_Curve : GH_Goo<Curve>
    {
        public GH_Curve(Curve value) : base(value) { }
    }

    public class GH_Brep : GH_Goo<Brep>
    {
        public GH_Brep(Brep value) : base(value) { }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String(string value) : base(value) { }
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour(Color value) : base(value) { }
    }
}

// Stand-in for Grasshopper, not the real program: the plug-in's view of the host (library info,
// loading priority, the component server, components and their solution, the preview arguments),
// written from what BoxFish and its host example call. See README.md.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
    }
}

namespace Grasshopper.Kernel
{
    /// <summary>Records each category's short name, symbol and icon for the host to read.</summary>
    public class GH_ComponentServer
    {
        private readonly Dictionary<string, string> shortNames = new Dictionary<string, string>();
        private readonly Dictionary<string, char> symbols = new Dictionary<string, char>();
        private readonly Dictionary<string, Bitmap> icons = new Dictionary<string, Bitmap>();

        public void AddCategoryShortName(string category, string shortName) => shortNames[category] = shortName;
        public void AddCategorySymbolName(string category, char symbol) => symbols[category] = symbol;
        public void AddCategoryIcon(string category, Bitmap icon) => icons[category] = icon;

        public IEnumerable<string> Categories => shortNames.Keys.Union(symbols.Keys).Union(icons.Keys);
        public string GetCategoryShortName(string category) => shortNames.TryGetValue(category, out var s) ? s : null;
        public char GetCategorySymbol(string category) => symbols.TryGetValue(category, out var c) ? c : '\0';
        public Bitmap GetCategoryIcon(string category) => icons.TryGetValue(category, out var b) ? b : null;
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
    }

    public enum GH_LoadingInstruction { Proceed, Abort }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public enum GH_ParamAccess { item, list, tree }

    /// <summary>An input or output of a component as the toolbar lists it.</summary>
    public class GH_Param
    {
        public string Kind, Name, NickName, Description;
        public GH_ParamAccess Access;
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int index, object data);
        bool SetDataTree(int index, IGH_Structure tree);
    }

    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
    }

    public class GH_PreviewArgs : IGH_PreviewArgs
    {
        public GH_PreviewArgs(DisplayPipeline display) { Display = display; }
        public DisplayPipeline Display { get; }
    }

    public abstract class GH_Component
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(Inputs));
            RegisterOutputParams(new GH_OutputParamManager(Outputs));
        }

        public string Name { get; }
        public string NickName { get; }
        public string Description { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public List<GH_Param> Inputs { get; } = new List<GH_Param>();
        public List<GH_Param> Outputs { get; } = new List<GH_Param>();
        public abstract Guid ComponentGuid { get; }
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public virtual BoundingBox ClippingBox => BoundingBox.Empty;
        /// <summary>
        /// Both draw methods do nothing in this stub, whereas Grasshopper's GH_Component draws the
        /// preview of its outputs unless a component overrides them.
        /// </summary>
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }

        /// <summary>Runs one solution as the host does: one value per input (an item, or a GH_Structure
        /// for tree access; null where the input is empty). Gives back what SolveInstance set on each
        /// output, null where nothing was set.</summary>
        public object[] Solve(params object[] inputs)
        {
            // Solve calls SolveInstance once, with one value per input. Grasshopper's own solver
            // instead calls SolveInstance once for each matched set of items across item-access
            // inputs.
            var access = new DataAccess(inputs, Outputs.Count);
            SolveInstance(access);
            return access.Results;
        }

        private class DataAccess : IGH_DataAccess
        {
            private readonly object[] inputs;
            public readonly object[] Results;

            public DataAccess(object[] inputs, int outputs) { this.inputs = inputs; Results = new object[outputs]; }

            private object Input(int index) => index < inputs.Length ? inputs[index] : null;

            public bool GetData<T>(int index, ref T destination)
            {
                // GetData succeeds here only when the value already is a T, whereas Grasshopper's
                // data access also converts values, for example a GH_Brep into a Brep.
                if (!(Input(index) is T value)) return false;
                destination = value;
                return true;
            }

            public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
            {
                tree = Input(index) as GH_Structure<T>;
                return tree != null;
            }

            public bool SetData(int index, object data) { Results[index] = data; return true; }
            public bool SetDataTree(int index, IGH_Structure tree) { Results[index] = tree; return true; }
        }

        public class GH_InputParamManager
        {
            private readonly List<GH_Param> list;
            internal GH_InputParamManager(List<GH_Param> list) { this.list = list; }

            private int Add(string kind, string name, string nickname, string description, GH_ParamAccess access)
            {
                list.Add(new GH_Param { Kind = kind, Name = name, NickName = nickname, Description = description, Access = access });
                return list.Count - 1;
            }

            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Brep", name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Point", name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Curve", name, nickname, description, access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Boolean", name, nickname, description, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Number", name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Text", name, nickname, description, access);
        }

        public class GH_OutputParamManager : GH_InputParamManager
        {
            internal GH_OutputParamManager(List<GH_Param> list) : base(list) { }
        }
    }
}

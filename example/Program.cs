// The host's part: loads BoxFish.dll as Grasshopper does, lists what it registers, then solves its
// components on a building read from a file, wired as a user wires them, and prints every output.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;

static class Program
{
    static string Size(Bitmap icon) => icon == null ? "none" : $"{icon.Width}x{icon.Height}";
    static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    static int Main(string[] args)
    {
        // The plug-in is looked up beside the running executable rather than in the working
        // directory, so the example runs from any folder.
        var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BoxFish.dll"));
        // Local helper that returns every concrete type in the plug-in that derives from or
        // implements T; each one is later built through its parameterless constructor.
        Type[] Of<T>() => plugin.GetTypes().Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract).ToArray();

        foreach (var type in Of<GH_AssemblyInfo>())
        {
            var info = (GH_AssemblyInfo)Activator.CreateInstance(type);
            Console.WriteLine($"Library: {info.Name}\n  {info.Description}\n  author: {info.AuthorName} <{info.AuthorContact}>\n  id: {info.Id}\n  icon: {Size(info.Icon)}");
        }
        foreach (var type in Of<GH_AssemblyPriority>())
            Console.WriteLine($"Priority load {type.Name}: {((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad()}");
        // The server lists only the categories that already have a short name, symbol or icon, so
        // this listing comes after the PriorityLoad calls above.
        var server = Instances.ComponentServer;
        foreach (var category in server.Categories)
            Console.WriteLine($"Tab {category}: short name {server.GetCategoryShortName(category)}, symbol {server.GetCategorySymbol(category)}, icon {Size(server.GetCategoryIcon(category))}");

        // Components are keyed by Name, so two components sharing one name would make ToDictionary
        // throw. The sort by tab, panel and name only sets the order of the listing below, because
        // later lookups go by key.
        var components = Of<GH_Component>().Select(t => (GH_Component)Activator.CreateInstance(t))
            .OrderBy(c => c.Category).ThenBy(c => c.SubCategory).ThenBy(c => c.Name).ToDictionary(c => c.Name);
        foreach (var c in components.Values)
        {
            Console.WriteLine($"[{c.Category} > {c.SubCategory}] {c.Name} ({c.NickName}), icon {Size(c.Icon_24x24)}: {c.Description}");
            foreach (var (side, list) in new[] { ("in ", c.Inputs), ("out", c.Outputs) })
                foreach (var p in list) Console.WriteLine($"    {side} {p.Kind} {p.Name} ({p.NickName}, {p.Access}): {p.Description}");
        }

        // The first argument, if given, names the building file; otherwise the sample file beside
        // the executable is read.
        string file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "L-building.txt");
        // Each line that holds a colon and does not start with # becomes a key and value, split at
        // its first colon, so a value may contain colons: "height: 12" gives key height and value
        // 12. A repeated key makes ToDictionary throw.
        var settings = File.ReadAllLines(file).Where(l => l.Contains(':') && !l.TrimStart().StartsWith("#"))
            .ToDictionary(l => l.Substring(0, l.IndexOf(':')).Trim(), l => l.Substring(l.IndexOf(':') + 1).Trim());
        // A key missing from the file gives null, which then reaches the component as an empty
        // input.
        object Setting(string key, Func<string, object> parse) => settings.TryGetValue(key, out var v) ? parse(v) : null;
        double Number(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        Brep building = null;
        // Without both outline and height the building stays null and is passed on as an empty
        // input.
        if (settings.ContainsKey("outline") && settings.ContainsKey("height"))
        {
            // The outline is space-separated x,y pairs: "0,0 10,0 10,5" gives three corners at z
            // 0, and the first corner is then repeated to close the polyline.
            var corners = settings["outline"].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Split(',')).Select(c => new Point3d(Number(c[0]), Number(c[1]), 0)).ToList();
            corners.Add(corners[0]);
            // The true argument caps both ends, and ?. keeps building null when no extrusion is
            // made.
            building = Extrusion.Create(new PolylineCurve(corners), Number(settings["height"]), true)?.ToBrep();
        }
        Console.WriteLine($"\nBuilding from {Path.GetFileName(file)}: {Describe(building)}");
        // Each of these is null where its key is absent; bool.Parse accepts true or false in any
        // letter case and throws on other text.
        var orthogonality = Setting("orthogonality", s => bool.Parse(s));
        var radius = Setting("radius", s => Number(s));
        var chamfer = Setting("chamfer", s => bool.Parse(s));

        // Solves the named component on the inputs in order, prints every output along with each
        // branch of any tree output, and returns the outputs so later steps can wire them on.
        object[] Run(string name, params object[] inputs)
        {
            var outputs = components[name].Solve(inputs);
            Console.WriteLine($"\n{name}:");
            for (int i = 0; i < outputs.Length; i++)
            {
                // Solve returns one slot per registered output, so i indexes Outputs as well.
                Console.WriteLine($"  {components[name].Outputs[i].Name} ({components[name].Outputs[i].NickName}): {Describe(outputs[i])}");
                if (outputs[i] is IGH_Structure tree)
                    foreach (var path in tree.Paths) Console.WriteLine($"    {path}: {Branch(outputs[i], path)}");
            }
            return outputs;
        }

        // The ModifyGeometry result is only printed; nothing below uses it.
        Run("ModifyGeometry", building);
        // Outputs are wired by position: segment[0] to segment[3] are the BuildingSegment outputs
        // in registration order, and corner, wall, slab and detail work the same way below.
        var segment = Run("BuildingSegment", building);
        var corner = Run("CreateCorner", segment[0], segment[1], segment[2]);
        var wall = Run("CreateWall", segment[0], corner[0]);
        // A cast with as gives null where an output is not a tree of that type, and Flatten passes
        // that null on.
        var slab = Run("CreateSlabBlocks", Flatten(segment[1] as GH_Structure<GH_Point>), Flatten(segment[3] as GH_Structure<GH_Curve>), orthogonality);
        var detail = Run("EdgeDetailing", wall[1], corner[1], radius, chamfer);
        // GroovedBlock gets one wall block and one corner block, each the first item of its tree.
        Run("GroovedBlock", First(wall[1] as GH_Structure<GH_Brep>), First(corner[1] as GH_Structure<GH_Brep>));
        Run("MergeBlocks", detail[0], detail[1], slab[1]);

        // display.Calls holds the draw calls made by both preview methods; grouping them by kind
        // and colour counts the breps drawn in each style.
        var display = new DisplayPipeline();
        components["MergeBlocks"].DrawViewportMeshes(new GH_PreviewArgs(display));
        components["MergeBlocks"].DrawViewportWires(new GH_PreviewArgs(display));
        Console.WriteLine("\nMergeBlocks preview:");
        foreach (var group in display.Calls.GroupBy(c => (c.Kind, c.Colour.R, c.Colour.G, c.Colour.B)))
            Console.WriteLine($"  {group.Key.Kind} in RGB({group.Key.R},{group.Key.G},{group.Key.B}): {group.Count()} breps");
        Console.WriteLine($"  clipping box {components["MergeBlocks"].ClippingBox}");
        return 0;
    }

    /// <summary>Flatten, as a user sets it on an input: every item in one branch {0}.</summary>
    static GH_Structure<T> Flatten<T>(GH_Structure<T> tree) where T : IGH_Goo
    {
        // A null tree stays null, so a missing output reaches the next component as an empty
        // input.
        if (tree == null) return null;
        var flat = new GH_Structure<T>();
        // FlattenData walks branches in path order, so items keep their order: {0} with 2 points
        // and {1} with 3 points give one branch {0} of 5.
        flat.AppendRange(tree.FlattenData(), new GH_Path(0));
        return flat;
    }

    /// <summary>The first item alone, as a user picks one block to detail.</summary>
    static GH_Structure<GH_Brep> First(GH_Structure<GH_Brep> tree)
    {
        // A null or empty tree gives null. Otherwise the first item of the lowest path keeps its
        // path, so branches {0;1} and {2} give one item at {0;1}.
        if (tree == null || tree.PathCount == 0) return null;
        var one = new GH_Structure<GH_Brep>();
        one.Append(tree.get_Branch(0)[0], tree.get_Path(0));
        return one;
    }

    /// <summary>
    /// A brep is summarised by its face count, volume and bounding box, a tree by its branch and
    /// item counts, and anything else by its ToString.
    /// </summary>
    static string Describe(object value)
    {
        switch (value)
        {
            case null: return "nothing";
            case Brep b:
                var box = b.GetBoundingBox(true);
                return $"brep of {b.Faces.Count} faces, volume {F(VolumeMassProperties.Compute(b).Volume)}, box {box}";
            case IGH_Structure tree: return $"{tree.Paths.Count} branches, {tree.DataCount} items";
            default: return value.ToString();
        }
    }

    /// <summary>
    /// The item type of the tree is not known here, so get_DataList is found by reflection and its
    /// items are read as goo. The type of the first item picks the format, and an empty branch
    /// falls to the default.
    /// </summary>
    static string Branch(object tree, GH_Path path)
    {
        var items = ((System.Collections.IEnumerable)tree.GetType().GetMethod("get_DataList").Invoke(tree, new object[] { path })).Cast<IGH_Goo>().ToList();
        switch (items.FirstOrDefault())
        {
            case GH_Point _: return $"{items.Count} points: " + string.Join(" ", items.Cast<GH_Point>().Select(p => $"({p.Value})"));
            // A curve that is a polyline is described as open or closed, with its vertex count and
            // length; any other curve prints only as curve.
            case GH_Curve _: return string.Join("; ", items.Cast<GH_Curve>().Select(c => c.Value.TryGetPolyline(out var pl) ? $"{(c.Value.IsClosed ? "closed" : "open")} polyline of {pl.Count} vertices, length {F(pl.Length)}" : "curve"));
            case GH_String _: return string.Join("; ", items.Select(s => s.ToString()));
            // Breps print one per line under an item count; other goo uses its ToString.
            default: return string.Join("\n      ", items.Select(i => i is GH_Brep b ? Describe(b.Value) : i.ToString()).Prepend($"{items.Count} items"));
        }
    }
}

/*
 * Builds the Rhino and Grasshopper fixtures the tests share: points, extruded buildings, data
 * trees keyed by path, and readers that flatten a brep tree or measure a volume. Tree appends each
 * branch's items under its own path, and Points puts a whole point list into the single branch
 * {0}, so a component's input fits on one line.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace BoxFish.Tests
{
    static class Helpers
    {
        public static Point3d P(double x, double y, double z = 0) => new Point3d(x, y, z);

        /// <summary>A building as the example makes it: the outline extruded up by height.</summary>
        public static Brep Building(double height, params Point3d[] outline) =>
            Extrusion.Create(new PolylineCurve(outline.Append(outline[0])), height, true).ToBrep();

        /// <summary>
        /// A 2400 square, 900 high, with the 1200 square at its (2400,2400) corner cut away.
        /// </summary>
        public static Brep LBuilding() => Building(900, P(0, 0), P(2400, 0), P(2400, 1200), P(1200, 1200), P(1200, 2400), P(0, 2400));

        public static GH_Structure<T> Tree<T>(params (GH_Path path, IEnumerable<T> items)[] branches) where T : IGH_Goo
        {
            var tree = new GH_Structure<T>();
            foreach (var (path, items) in branches) tree.AppendRange(items, path);
            return tree;
        }

        public static GH_Structure<GH_Point> Points(params Point3d[] points) =>
            Tree((new GH_Path(0), points.Select(p => new GH_Point(p))));

        public static double Volume(Brep brep) => VolumeMassProperties.Compute(brep).Volume;

        /// <summary>
        /// The cast throws if the tree holds anything other than GH_Brep.
        /// </summary>
        public static List<Brep> Breps(object tree) => ((GH_Structure<GH_Brep>)tree).FlattenData().Select(b => b.Value).ToList();
    }
}

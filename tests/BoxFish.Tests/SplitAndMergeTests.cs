using System;
using System.Drawing;
using System.Linq;
using BoxFish.CreateBlock;
using BoxFish.Visualisation;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;
using static BoxFish.Tests.Helpers;

namespace BoxFish.Tests
{
    public class SplitAndMergeTests
    {
        /// <summary>A block l long, 300 wide and 300 high along X from x, centred on y and z = 0.</summary>
        static Brep Block(double l, double x = 0) => Building(300, P(x, -150, -150), P(x + l, -150, -150), P(x + l, 150, -150), P(x, 150, -150));

        static GH_Structure<GH_Brep> Blocks(params Brep[] breps) =>
            Tree(breps.Select((b, i) => (new GH_Path(i), new[] { new GH_Brep(b) }.AsEnumerable())).ToArray());

        [Fact]
        public void NonOrthogonalSlabsTrimTheirEdgeBlocksByTheOutline()
        {
            // A 3000 x 900 outline turned 30 degrees, with a row of nine points along its middle.
            var turn = Transform.Rotation(Math.PI / 6, Vector3d.ZAxis, Point3d.Origin);
            var outline = new PolylineCurve(new[] { P(0, 0), P(3000, 0), P(3000, 900), P(0, 900), P(0, 0) });
            outline.Transform(turn);
            var row = Enumerable.Range(1, 9).Select(i => { var p = P(300 * i, 450); p.Transform(turn); return p; }).ToArray();
            var curves = Tree((new GH_Path(0), new[] { new GH_Curve(outline) }.AsEnumerable()));

            var groups = (GH_Structure<GH_Brep>)new SlabBlocks().Solve(Points(row), curves, false)[1];

            // Turned back along X: edge pairs 300-600 and 2400-2700 stretch 2000 outward and are cut at
            // the outline (0 and 3000); the five inner points make a 1500 block, listed once.
            var blocks = groups.get_Branch(new GH_Path(0)).Select(b => b.Value.GetBoundingBox(true)).OrderBy(b => b.Min.X).ToList();
            Assert.Single(groups.Paths);
            Assert.Equal(new[] { (0.0, 750.0), (750, 2250), (2250, 3000) }, blocks.Select(b => (Math.Round(b.Min.X, 6), Math.Round(b.Max.X, 6))));
            Assert.All(blocks, b => Assert.Equal((300.0, 300.0), (Math.Round(b.Max.Y - b.Min.Y, 6), b.Max.Z - b.Min.Z)));
        }

        [Fact]
        public void EveryLayerIsTrimmedByTheOutlineAtItsOwnHeight()
        {
            // A parallelogram building of three layers, segmented and flattened as a user wires it.
            var segment = new Building_Segmentation.Building_Segmentation().Solve(Building(600, P(0, 0), P(2400, 0), P(3300, 900), P(900, 900)));
            var points = Tree((new GH_Path(0), ((GH_Structure<GH_Point>)segment[1]).FlattenData().AsEnumerable()));
            var outlines = Tree((new GH_Path(0), ((GH_Structure<GH_Curve>)segment[3]).FlattenData().AsEnumerable()));

            var groups = (GH_Structure<GH_Brep>)new SlabBlocks().Solve(points, outlines, false)[1];

            // The outline stays where it lies, so each layer finds it and gets its edge pieces; each
            // block is listed once.
            Assert.Equal(new[] { 22, 22, 22 }, groups.Branches.Select(b => b.Count));
            Assert.Equal(groups.DataCount, groups.FlattenData().Distinct().Count());

            // Wired straight, the outline under {1} has no points under its path and is passed over;
            // the one under {0} lies within 300 of every layer, so the blocks are the same.
            groups = (GH_Structure<GH_Brep>)new SlabBlocks().Solve(segment[1], segment[3], false)[1];
            Assert.Equal(new[] { 22, 22, 22 }, groups.Branches.Select(b => b.Count));
        }

        [Fact]
        public void MergeBlocksCataloguesAndCountsTheBlocks()
        {
            var merge = new Merge();
            var outputs = merge.Solve(Blocks(Block(1300, 2000), Block(1300), Block(620)), Blocks(Block(900)), Blocks(Block(1300, 5000)));

            // Lengths to the nearest 100 (620 reads 600); the info shares the catalogue's paths {0}, {1}, {2}.
            var info = (GH_Structure<GH_String>)outputs[2];
            Assert.Equal(new[] { "Length of Element is 1300, Total Number of Elements is 3", "Length of Element is 600, Total Number of Elements is 1",
                "Length of Element is 900, Total Number of Elements is 1" }, info.FlattenData().Select(s => s.Value));
            Assert.Equal(new[] { 3, 1, 1 }, ((GH_Structure<GH_Brep>)outputs[0]).Branches.Select(b => b.Count));
            Assert.Equal(3, ((GH_Structure<GH_Brep>)outputs[1]).DataCount);
            Assert.Equal(((GH_Structure<GH_Brep>)outputs[1]).Paths, info.Paths);
            Assert.Equal(new GH_Path(0), info.Paths[0]);
            // The catalogue stands beside the blocks: its centre 5000 past their largest X (6300);
            // each part starts 2000 after the end of the one before it, wherever its block stood
            // (the 1300 part is copied from the block at X 2000).
            var boxes = Breps(outputs[1]).Select(b => b.GetBoundingBox(true)).ToList();
            var catalogue = new BoundingBox(boxes.SelectMany(b => new[] { b.Min, b.Max }));
            Assert.True(catalogue.Min.X > 6300);
            Assert.Equal(new[] { 2000.0, 2000.0 }, boxes.Skip(1).Select((b, i) => Math.Round(b.Min.X - boxes[i].Max.X, 6)));

            // The wire pass draws wires and the mesh pass shaded breps, each every block and part.
            var display = new DisplayPipeline();
            merge.DrawViewportWires(new GH_PreviewArgs(display));
            var shaded = new DisplayPipeline();
            merge.DrawViewportMeshes(new GH_PreviewArgs(shaded));
            Assert.Equal(Enumerable.Repeat("Wires", 5 + 3), display.Calls.Select(c => c.Kind));
            Assert.Equal(Enumerable.Repeat("Shaded", 5 + 3), shaded.Calls.Select(c => c.Kind));
            // The clipping box is the one that holds every drawn brep, blocks and catalogue alike.
            var drawn = new BoundingBox(display.Calls.SelectMany(c => new[] { c.Brep.GetBoundingBox(true).Min, c.Brep.GetBoundingBox(true).Max }));
            Assert.Equal(drawn.ToString(), merge.ClippingBox.ToString());
        }

        [Fact]
        public void PartsWithinTheVolumeToleranceShareAnEntryAndTheCatalogueRunsInRowsOfThree()
        {
            // 1300 and 1400 differ by 9,000,000 in volume, under the 10,000,000 tolerance.
            var outputs = new Merge().Solve(Blocks(Block(1300), Block(1400), Block(600), Block(2000), Block(3000)), Blocks(), Blocks());

            Assert.StartsWith("Length of Element is 1300, Total Number of Elements is 2", ((GH_Structure<GH_String>)outputs[2]).FlattenData()[0].Value);
            var boxes = Breps(outputs[1]).Select(b => b.GetBoundingBox(true)).ToList();
            Assert.Equal(4, boxes.Count);
            Assert.Equal(2000, boxes[1].Min.X - boxes[0].Max.X, 6);
            Assert.Equal(2000, boxes[2].Min.X - boxes[1].Max.X, 6);
            // The fourth part starts a new row, the widest of the first row (2000) plus 2000 further on.
            Assert.Equal(boxes[0].Min.X, boxes[3].Min.X, 6);
            Assert.Equal(4000, boxes[3].Min.Y - boxes[0].Min.Y, 6);

            // A block of 1500.5 x 300.01 x 300.1 turned 30 degrees: its copy, turned back, rounds to
            // another volume, but its count is still read.
            var turned = Building(300.1, P(5000, 0), P(6500.5, 0), P(6500.5, 300.01), P(5000, 300.01));
            turned.Transform(Transform.Rotation(Math.PI / 6, Vector3d.ZAxis, Point3d.Origin));
            outputs = new Merge().Solve(Blocks(turned), Blocks(), Blocks());
            Assert.Equal("Length of Element is 1500, Total Number of Elements is 1", ((GH_Structure<GH_String>)outputs[2]).FlattenData().Single().Value);
        }

        [Fact]
        public void PreviewColoursCyclePastFifteenBranches()
        {
            var merge = new Merge();
            merge.Solve(Blocks(Enumerable.Range(0, 16).Select(i => Block(1000 + 200 * i)).ToArray()), Blocks(), Blocks());
            var display = new DisplayPipeline();
            merge.DrawViewportMeshes(new GH_PreviewArgs(display));

            // Each branch holds a block and its catalogue copy; branch 15 takes the colour of branch 0.
            var colours = display.Calls.Select(c => c.Colour.ToArgb()).ToList();
            Assert.Equal(32, colours.Count);
            Assert.Equal(Color.FromArgb(230, 230, 250).ToArgb(), colours[30]);
            Assert.Equal(colours[0], colours[30]);
            Assert.NotEqual(colours[0], colours[28]);
        }
    }
}

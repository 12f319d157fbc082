using System;
using System.Linq;
using BoxFish.CreateBlock;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;
using static BoxFish.Tests.Helpers;

namespace BoxFish.Tests
{
    public class BlockTests
    {
        static Point3d[] Run(Point3d start, Vector3d step, int count) => Enumerable.Range(0, count).Select(i => start + step * i).ToArray();

        [Fact]
        public void CreateCornerFindsTheInnerCornerOfTheLBuilding()
        {
            var segment = new Building_Segmentation.Building_Segmentation().Solve(LBuilding());
            var outputs = new CornerBlock().Solve(segment[0], segment[1], segment[2]);
            var corners = (GH_Structure<GH_Point>)outputs[0];

            // Only the inner corner (1200,1200) of each floor has wall points 300 away: one corner a floor.
            Assert.Equal(2, corners.PathCount);
            Assert.All(corners.Branches, b => Assert.Equal(9, b.Count));
            Assert.Equal(new[] { 0.0, 900 }, corners.Branches.Select(b => b[0].Value.Z));
            Assert.All(corners.Branches, b => Assert.Equal(1200, b[0].Value.X));
            Assert.All(corners.Branches, b => Assert.Equal(1200, b[0].Value.Y));

            // The block bends at the corner: a band 300 wide over the legs from the last point and the
            // second to last, each lengthened by 150, and 300 high, centred on the floor.
            var blocks = Breps(outputs[1]);
            Assert.Equal(2, blocks.Count);
            var branch = corners.Branches[0];
            double legs = branch[8].Value.DistanceTo(branch[0].Value) + branch[7].Value.DistanceTo(branch[0].Value) + 300;
            Assert.All(blocks, b => Assert.Equal(8, b.Faces.Count));
            Assert.Equal(300 * 300 * legs, Volume(blocks[0]), 3);
            Assert.Equal(-150, blocks[0].GetBoundingBox(true).Min.Z, 9);
        }

        [Fact]
        public void CornerBranchesAreCutTo5AndNeedNeighboursFrom290To310Away()
        {
            var wall = Points(Run(P(300, 0, 0), Vector3d.XAxis * 300, 3).Concat(Run(P(0, 300, 0), Vector3d.YAxis * 300, 3))
                .Concat(new[] { P(309, 0, 1000), P(0, 311, 1000), P(289, 0, 2000), P(0, -289, 2000) }).ToArray());
            var column = Points(P(0, 0, 0), P(0, 0, 1000), P(0, 0, 2000));
            var outputs = new CornerBlock().Solve(wall, Points(), column);
            var corners = (GH_Structure<GH_Point>)outputs[0];

            // Legs of three points each make 7, cut to 5; at 1000 only the point 309 away is a leg, so
            // the branch keeps its 2 points; at 2000 none lies in the band and no branch is made.
            Assert.Equal(new[] { 5, 2 }, corners.Branches.Select(b => b.Count));
            Assert.Equal(new[] { P(0, 0), P(300, 0), P(0, 300), P(600, 0), P(0, 600) }, corners.Branches[0].Select(p => p.Value));
            Assert.Equal(P(309, 0, 1000), corners.Branches[1][1].Value);
            // Legs of 600 lengthened by 150: a band 1500 long, 300 wide and 300 high.
            Assert.Equal(1500.0 * 300 * 300, Volume(Breps(outputs[1]).Single()), 3);

            // Two corners 600 apart along a wall: the wall point between them is a leg of the first only.
            outputs = new CornerBlock().Solve(Points(P(300, 0), P(0, 300), P(600, 300)), Points(), Points(P(0, 0), P(600, 0)));
            Assert.Equal(new[] { 3, 2 }, ((GH_Structure<GH_Point>)outputs[0]).Branches.Select(b => b.Count));
        }

        [Fact]
        public void CreateWallCutsARunIntoParts()
        {
            var outputs = new WallBlock().Solve(Points(Run(P(0, 0), Vector3d.XAxis * 300, 10)), new GH_Structure<GH_Point>());
            var parts = (GH_Structure<GH_Point>)outputs[0];

            Assert.Equal(new[] { 5, 3, 2 }, parts.Branches.Select(b => b.Count));
            // Each part's block runs 150 past its end points, 300 wide and 300 high.
            var blocks = Breps(outputs[1]);
            Assert.Equal(new[] { 1500.0, 900, 600 }.Select(l => l * 300 * 300), blocks.Select(b => Math.Round(Volume(b), 3)));
            Assert.Equal(new BoundingBox(P(-150, -150, -150), P(1350, 150, 150)).ToString(), blocks[0].GetBoundingBox(true).ToString());

            // 11 points: one part of all 11, not 5, 3, 2 and a point left in no block.
            outputs = new WallBlock().Solve(Points(Run(P(0, 0), Vector3d.XAxis * 300, 11)), new GH_Structure<GH_Point>());
            Assert.Equal(new[] { 11 }, ((GH_Structure<GH_Point>)outputs[0]).Branches.Select(b => b.Count));
            Assert.Equal(new BoundingBox(P(-150, -150, -150), P(3150, 150, 150)).ToString(), Breps(outputs[1]).Single().GetBoundingBox(true).ToString());
        }

        [Fact]
        public void WallPartsKeepTheRemainderWholeAndReverseOnOddColumns()
        {
            // 21 points: one block of 5, 3, 2 and the remainder of 11, not two blocks and one point.
            // The run further along X is the odd column, parted 2, 3, 5. Points next to a corner go.
            // That run is listed first, so it is found first and keeps its path {0;0}.
            var first = Run(P(0, 0), Vector3d.XAxis * 300, 21);
            var second = Run(P(10000, 0), Vector3d.YAxis * 300, 11);
            var outputs = new WallBlock().Solve(Points(second.Concat(first).ToArray()), Points(P(10000, 3000.5)));
            var parts = (GH_Structure<GH_Point>)outputs[0];

            Assert.Equal(new[] { 2, 3, 5, 5, 3, 2, 11 }, parts.Branches.Select(b => b.Count));
            Assert.All(parts.Paths.Take(3), p => Assert.All(parts.get_Branch(p), q => Assert.Equal(10000, q.Value.X)));
            Assert.Equal(new GH_Path(0, 1, 3), parts.Paths.Last());
        }

        [Fact]
        public void CreateSlabBlocksMakesABlockCentredOnARowOfThree()
        {
            var outputs = new SlabBlocks().Solve(Points(P(0, 0), P(500, 0), P(1000, 0)), new GH_Structure<GH_Curve>(), true);

            var block = Breps(outputs[1]).Single();
            Assert.Equal(1300.0 * 300 * 300, Volume(block), 3);
            Assert.Equal(new BoundingBox(P(-150, -150, -150), P(1150, 150, 150)).ToString(), block.GetBoundingBox(true).ToString());
        }

        [Fact]
        public void SlabRowsAreChunkedSoThatNoSinglePointIsLeft()
        {
            // 11 points: 5 would leave 6, and then 1, so 3 comes first, then 5 and 3. 4 points: 5 does
            // not fit and 3 would leave 1, so all 4 form one chunk.
            var rows = Run(P(0, 0), Vector3d.XAxis * 300, 11).Concat(Run(P(0, 3000), Vector3d.XAxis * 300, 4)).ToArray();
            var outputs = new SlabBlocks().Solve(Points(rows), new GH_Structure<GH_Curve>(), true);

            Assert.Equal(new[] { 3, 5, 3, 4 }, ((GH_Structure<GH_Point>)outputs[0]).Branches.Select(b => b.Count));
            Assert.Equal(4, Breps(outputs[1]).Count);
        }
    }
}

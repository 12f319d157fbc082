using System.Linq;
using BoxFish.CreateBlock;
using BoxFish.Visualisation;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;
using static BoxFish.Tests.Helpers;

namespace BoxFish.Tests
{
    public class DetailTests
    {
        /// <summary>A 1300 x 300 x 300 block as CreateSlabBlocks makes it over a row spanning 1000.</summary>
        static GH_Structure<GH_Brep> Block() =>
            (GH_Structure<GH_Brep>)new SlabBlocks().Solve(Points(P(0, 0), P(500, 0), P(1000, 0)), new GH_Structure<GH_Curve>(), true)[1];

        [Fact]
        public void EdgeDetailingChamfersOrFilletsOnlyTheEdgesOver320()
        {
            var empty = new GH_Structure<GH_Brep>();
            double chamfered = Volume(Breps(new EdgeDetailing().Solve(Block(), empty, 20.0, true)[0]).Single());
            double filleted = Volume(Breps(new EdgeDetailing().Solve(empty, Block(), 20.0, false)[1]).Single());

            // The four 1300 edges lose a 20 x 20 wedge each; the eight 300 edges stay sharp.
            Assert.Equal(1300.0 * 300 * 300 - 2 * 20 * 20 * 1300, chamfered, 3);
            Assert.InRange(filleted, chamfered, 1300.0 * 300 * 300 - 1);
        }

        [Fact]
        public void ABlendThatFailsPassesTheBlockOnUnchanged()
        {
            var block = Block();
            var detailed = new EdgeDetailing().Solve(block, new GH_Structure<GH_Brep>(), 150.0, true);
            Assert.Equal(Volume(Breps(block).Single()), Volume(Breps(detailed[0]).Single()));
            Assert.Equal(block.Paths, ((GH_Structure<GH_Brep>)detailed[0]).Paths);
        }

        [Fact]
        public void GroovesHang60And180UnderTheTopEdgeOfEachUprightFace()
        {
            // Two blocks in one branch, and an L-shaped corner block with legs 1050 long.
            var block = Block();
            var brep = Breps(block).Single();
            var blocks = Tree((new GH_Path(0), new[] { brep, Breps(Block()).Single() }.Select(b => new GH_Brep(b))));
            var corner = Building(300, P(0, 0, -150), P(1050, 0, -150), P(1050, 300, -150), P(300, 300, -150), P(300, 1050, -150), P(0, 1050, -150));
            var grooves = (GH_Structure<GH_Brep>)new GroovedBlock().Solve(blocks, Tree((new GH_Path(0), new[] { new GH_Brep(corner) }.AsEnumerable())))[0];

            // Each block's two long upright faces get a branch {branch; block; face; loop}, and so do the
            // corner block's four upright faces over 320; level faces get none.
            var upright = Enumerable.Range(0, brep.Faces.Count).Where(j => brep.Faces[j].NormalAt(0.5, 0.5).Z == 0 && brep.Faces[j].Domain(0).Length > 320);
            Assert.Equal(new[] { 0, 1 }.SelectMany(b => upright.Select(j => new GH_Path(0, b, j, 0))), grooves.Paths.Take(4));
            Assert.Equal(4, grooves.Paths.Count(p => p.Indices[0] == 1));

            // Only a face's top edge (at 150) gives strips: two, 60 high, hanging 60 and 180 below it.
            Assert.All(grooves.Branches, b => Assert.Equal(2, b.Count));
            var heights = grooves.FlattenData().Select(g => g.Value.GetBoundingBox(true)).Select(b => (b.Min.Z, b.Max.Z)).Distinct().OrderBy(z => z.Item1);
            Assert.Equal(new[] { (-90.0, -30.0), (30.0, 90.0) }, heights);
            // The block's stand 30 out from its face at y = -150, 1300 x 60 x 30.
            Assert.Contains(grooves.FlattenData(), g => g.Value.GetBoundingBox(true).Min.Y == -180 && System.Math.Abs(Volume(g.Value) - 1300 * 60 * 30) < 1e-3);
        }
    }
}

using System;
using System.Linq;
using BoxFish.Building_Segmentation;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;
using static BoxFish.Tests.Helpers;

namespace BoxFish.Tests
{
    public class SegmentTests
    {
        static double[] Turns(Brep brep, double z)
        {
            var outline = Brep.CreateContourCurves(brep, new Plane(P(0, 0, z), Vector3d.ZAxis)).Single();
            outline.TryGetPolyline(out var pl);
            int n = pl.Count - 1;
            return Enumerable.Range(0, n).Select(i => Vector3d.VectorAngle(pl[i + 1] - pl[i], pl[(i + 2) % n] - pl[i + 1]) * 180 / Math.PI).ToArray();
        }

        [Fact]
        public void ModifyGeometrySnapsAnOffSquareBuildingIntoClosedSlabs()
        {
            // Turns of 83, 95, 97 and 86 degrees; each is nearest to 90.
            var building = Building(900, P(0, 0), P(2400, 0), P(2550, 1200), P(-100, 1300));
            var result = (Brep)new ModifyGeometry().Solve(building)[0];

            Assert.Null(result.CapPlanarHoles(0.001)); // no hole left: closed
            Assert.Equal(0, result.GetBoundingBox(true).Min.Z);
            Assert.Equal(900, result.GetBoundingBox(true).Max.Z);
            foreach (double z in new[] { 150, 450, 750 })
                Assert.All(Turns(result, z), t => Assert.InRange(t, 89, 91));

            // An L whose inner wall leans 5 degrees: its inner turns, the other way round, snap too.
            var leaning = (Brep)new ModifyGeometry().Solve(Building(900, P(0, 0), P(2400, 0), P(2400, 1200), P(1200, 1200), P(1095, 2400), P(0, 2400)))[0];
            Assert.All(Turns(leaning, 450), t => Assert.InRange(t, 89, 91));

            // A 4 degree kink in a long wall is straightened, not bent to 30.
            var kinked = (Brep)new ModifyGeometry().Solve(Building(900, P(0, 0), P(1200, 0), P(2400, 84), P(2400, 1200), P(0, 1200)))[0];
            Assert.Equal(new[] { 0.0, 90, 90, 90, 90 }, Turns(kinked, 450).Select(t => Math.Round(t / 10) * 10).OrderBy(t => t));
        }

        [Fact]
        public void ATieGoesToTheEarlierTarget()
        {
            // The contour runs from (0,1843.078) down to (2400,1200), heading -15 degrees, and turns 75
            // there: 15 from 60 and from 90. 60, listed first, wins, so that wall turns by -15 to head
            // -30 degrees, keeping its length; 90 would have turned it to head 0.
            var building = Building(600, P(0, 0), P(2400, 0), P(2400, 1200), P(0, 1843.078));
            var result = (Brep)new ModifyGeometry().Solve(building)[0];
            var outline = Brep.CreateContourCurves(result, new Plane(P(0, 0, 450), Vector3d.ZAxis)).Single();
            outline.TryGetPolyline(out var pl);

            double length = P(0, 1843.078).DistanceTo(P(2400, 1200));
            var turned = P(0, 1843.078, 450) + new Vector3d(Math.Cos(-Math.PI / 6), Math.Sin(-Math.PI / 6), 0) * length;
            Assert.Contains(pl, p => p.DistanceTo(turned) < 0.01);
        }

        [Fact]
        public void BuildingSegmentTurnsTheLBuildingIntoPointsAndOutlines()
        {
            var outputs = new Building_Segmentation.Building_Segmentation().Solve(LBuilding());
            var wall = (GH_Structure<GH_Point>)outputs[0];
            var slab = (GH_Structure<GH_Point>)outputs[1];
            var column = (GH_Structure<GH_Point>)outputs[2];
            var outlines = (GH_Structure<GH_Curve>)outputs[3];

            // Grid points 300 apart strictly inside the L: 7 x 7 less the 4 x 4 in the notch, per floor.
            Assert.Equal(new[] { 33, 33 }, wall.Branches.Select(b => b.Count));
            Assert.All(wall.get_Branch(new GH_Path(0)), p => Assert.Equal(0, p.Value.Z));
            Assert.All(wall.get_Branch(new GH_Path(1)), p => Assert.Equal(900, p.Value.Z));
            // Four contours (0, 300, 600, 900) of six segments: 8+4+4+4+4+8 samples, less each segment's start.
            Assert.Equal(1, slab.PathCount);
            Assert.Equal(104, slab.DataCount);
            Assert.DoesNotContain(slab.FlattenData(), p => p.Value == P(2400, 0));
            // The six corners of each contour, each once though it ends one segment and starts the next.
            Assert.Equal(1, column.PathCount);
            Assert.Equal(24, column.DataCount);
            // Only the contours at 0 and 900 lie 0..250 below a level face.
            Assert.Equal(new[] { 0.0, 900.0 }, outlines.FlattenData().Select(c => c.Value.PointAtStart.Z));
            Assert.All(outlines.FlattenData(), c => Assert.Equal(9600, c.Value.GetLength(), 6));
        }

        [Fact]
        public void ContoursRunEvery300FromTheBottomAndMatchLevelFacesUpTo250BelowThem()
        {
            var segment = new Building_Segmentation.Building_Segmentation();
            var outputs = segment.Solve(Building(1000, P(0, 0), P(1200, 0), P(1200, 1200), P(0, 1200)));

            Assert.Equal(new[] { 0.0, 300, 600, 900 }, ((GH_Structure<GH_Point>)outputs[2]).FlattenData().Select(p => p.Value.Z).Distinct().OrderBy(z => z));
            // The top face, 100 above the last contour, is matched with it and its points move down to 900.
            Assert.Equal(new[] { 0.0, 900.0 }, ((GH_Structure<GH_Curve>)outputs[3]).FlattenData().Select(c => c.Value.PointAtStart.Z));
            Assert.All(((GH_Structure<GH_Point>)outputs[0]).get_Branch(new GH_Path(1)), p => Assert.Equal(900, p.Value.Z));

            // 1160 high: the top is 260 above the last contour, so it has no contour to pair with and stays.
            outputs = segment.Solve(Building(1160, P(0, 0), P(1200, 0), P(1200, 1200), P(0, 1200)));
            Assert.Equal(new[] { 0.0, 1160 }, ((GH_Structure<GH_Point>)outputs[0]).FlattenData().Select(p => p.Value.Z).Distinct());

            // An upright fin on the roof gives open contours, which enclose nothing and are no outline.
            var fin = Brep.CreateFromCornerPoints(P(0, 600, 900), P(1200, 600, 900), P(1200, 600, 1200), P(0, 600, 1200), 0.001);
            outputs = segment.Solve(Brep.MergeBreps(new[] { Building(900, P(0, 0), P(1200, 0), P(1200, 1200), P(0, 1200)), fin }, 0.001));
            Assert.Equal(new[] { 0.0, 900.0 }, ((GH_Structure<GH_Curve>)outputs[3]).FlattenData().Select(c => c.Value.PointAtStart.Z));
        }
    }
}

/*
 * Checks the datum tools for levels, grids and reference planes. Each test creates elements
 * directly in a session, calls a list or create tool with a JSON string, and compares the answer
 * or the new elements with what was set up. The create tests also send a batch whose later entry
 * is invalid. They then count the elements afterwards to show that nothing from that batch was
 * written.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Xunit;
using ZallaNix.Tests.McpHost;
using static ZallaNix.Tests.McpHost.RevitSession;
using static ZallaNix.Tests.Tools.ModelKit;

namespace ZallaNix.Tests.Tools
{
    /// <summary>Levels, grids and reference planes: list_levels, create_levels, list_grids, create_grids, intersect_grids, create_reference_plane.</summary>
    [Collection("Revit")]
    public class ModelDatumTests
    {
        [Fact]
        public async Task ListLevelsGoesBottomUp()
        {
            using var revit = new RevitSession();
            // Roof is created before Ground so the list order cannot simply follow creation order;
            // the listing must sort by elevation.
            var ids = revit.Fill(doc =>
            {
                var roof = Level.Create(doc, 30); roof.Name = "Roof";
                var ground = Level.Create(doc, 0); ground.Name = "Ground";
                return new[] { ground.Id.Value, roof.Id.Value };
            });
            var levels = (await Ok("list_levels", "{}"))["levels"];
            Assert.Equal(ids, levels.Select(l => (long)l["id"]));
            Assert.Equal(new[] { "Ground", "Roof" }, levels.Select(l => (string)l["name"]));
            Assert.Equal(30d, (double)levels[1]["elevation"]);
        }

        [Fact]
        public async Task CreateLevelsMakesThePlanViewsAndRefusesATakenNameWithoutWriting()
        {
            using var revit = new RevitSession();
            // Only a floor plan view family type exists, so a new level gets a floor plan but no
            // ceiling plan, which the answer's single note reports.
            revit.Fill(doc => { new ViewFamilyType(doc, ViewFamily.FloorPlan); Level.Create(doc, 0).Name = "Ground"; return 0; });

            var result = await Ok("create_levels", """{"levels":[{"elevation":10,"name":"L2"}]}""");
            var made = result["levels"].Single();
            var level = revit.Get<Level>(made["levelId"]);
            Assert.Equal(("L2", 10d), (level.Name, level.Elevation));
            var plan = revit.Get<ViewPlan>(made["views"].Single()["viewId"]);
            Assert.Equal(level.Id, plan.GenLevel.Id);
            Assert.Contains("no ceilingPlan", (string)result["notes"].Single());

            // "ground" clashes with the existing "Ground" despite the case; a count of two levels,
            // Ground and L2, shows that L3 was not written either.
            var refused = await Fail("create_levels", """{"levels":[{"elevation":20,"name":"L3"},{"elevation":30,"name":"ground"}]}""");
            Assert.Equal("NameInUse", refused.Kind());
            Assert.Equal(2, new FilteredElementCollector(revit.Document).OfClass(typeof(Level)).GetElementCount());
        }

        /// <summary>
        /// Creates one straight grid at z 0 for each tuple and gives it the tuple's name.
        /// </summary>
        private static void Grids(RevitSession revit, params (string Name, double X0, double Y0, double X1, double Y1)[] lines) =>
            revit.Fill(doc =>
            {
                foreach (var g in lines) Grid.Create(doc, Line.CreateBound(new XYZ(g.X0, g.Y0, 0), new XYZ(g.X1, g.Y1, 0))).Name = g.Name;
                return 0;
            });

        [Fact]
        public async Task ListGridsGivesEachGridsLineAndFiltersByName()
        {
            using var revit = new RevitSession();
            // B is created first, yet the list is expected as "1", "B", so it comes back sorted by
            // name; grid 1 runs from x -5 to 50, a length of 55 feet.
            Grids(revit, ("B", 0, 0, 0, 40), ("1", -5, 10, 50, 10));
            var grids = (await Ok("list_grids", "{}"))["grids"];
            Assert.Equal(new[] { "1", "B" }, grids.Select(g => (string)g["name"]));
            Assert.Equal((50d, 10d, 55d), ((double)grids[0]["end"]["x"], (double)grids[0]["end"]["y"], (double)grids[0]["lengthFeet"]));
            // The filter " b " is trimmed and matched without regard to case.
            Assert.Equal("B", (string)(await Ok("list_grids", """{"nameFilter":" b "}"""))["grids"].Single()["name"]);
        }

        [Fact]
        public async Task CreateGridsDrawsLinesAndArcsAndRefusesATakenName()
        {
            using var revit = new RevitSession();
            Grids(revit, ("A", 0, 0, 0, 10));
            // The first grid's end has z 5 but the grid is drawn at z 0; the second passes through
            // (0,10) between (-10,0) and (10,0), which lies on a circle of radius 10 about the
            // origin.
            var made = (await Ok("create_grids", """{"grids":[{"start":{"x":0,"y":0},"end":{"x":20,"y":0,"z":5},"name":"1"},{"start":{"x":-10,"y":0},"end":{"x":10,"y":0},"through":{"x":0,"y":10},"name":"R"}]}"""))["grids"];
            var line = revit.Get<Grid>(made[0]["gridId"]);
            Assert.Equal("1", line.Name);
            Assert.True(line.Curve.GetEndPoint(1).IsAlmostEqualTo(new XYZ(20, 0, 0)));
            var arc = (Arc)revit.Get<Grid>(made[1]["gridId"]).Curve;
            Assert.Equal(10d, arc.Radius, 6);

            // "a" clashes with "A"; three grids remain, which are A plus the two made above.
            Assert.Equal("NameInUse", (await Fail("create_grids", """{"grids":[{"start":{"x":0,"y":0},"end":{"x":9,"y":9},"name":"a"}]}""")).Kind());
            Assert.Equal(3, new FilteredElementCollector(revit.Document).OfClass(typeof(Grid)).GetElementCount());
        }

        [Fact]
        public async Task IntersectGridsFindsTheCrossingByNamePairOrNearAPoint()
        {
            using var revit = new RevitSession();
            // Grid C is vertical at x 20, while 4 and 5 are horizontal at y 30 and y 10; grid 4
            // stops at x 15.
            Grids(revit, ("C", 20, 0, 20, 40), ("4", 0, 30, 15, 30), ("5", 0, 10, 30, 10));

            // The pair "4/C" is labelled letter first as C-4 at (20,30), which lies beyond grid
            // 4's end, so withinExtents is false.
            var byName = await Ok("intersect_grids", """{"at":"4/C"}""");
            Assert.Equal("C-4", (string)byName["label"]);
            Assert.Equal((20d, 30d), ((double)byName["point"]["x"], (double)byName["point"]["y"]));
            Assert.False((bool)byName["withinExtents"]);

            // C-4 is only about 2.2 feet from (18,31), yet C-5 at (20,10) is expected, so the
            // crossing outside grid 4's extents is passed over.
            var near = (await Ok("intersect_grids", """{"point":{"x":18,"y":31}}"""))["nearestIntersection"];
            Assert.Equal("C-5", (string)near["label"]);

            // Grids 4 and 5 are both horizontal and never cross, and C-9 names a grid that does
            // not exist.
            Assert.Equal("GridsParallel", (await Fail("intersect_grids", """{"grids":["4","5"]}""")).Kind());
            Assert.Equal("GridNotFound", (await Fail("intersect_grids", """{"at":"C-9"}""")).Kind());
        }

        [Fact]
        public async Task CreateReferencePlaneSpansTheExistingPlanesAndTakesItsName()
        {
            using var revit = new RevitSession();
            var view = ActivePlan(revit);
            // An existing plane runs from y -5 to 15, and the new plane is expected to copy that
            // span.
            revit.Fill(doc => doc.Create.NewReferencePlane(new XYZ(0, -5, 0), new XYZ(0, 15, 0), XYZ.BasisZ, view));

            var made = (await Ok("create_reference_plane", """{"planes":[{"x":8,"name":"Axis"}]}"""))["planes"].Single();
            var plane = revit.Get<ReferencePlane>(made["id"]);
            Assert.Equal("Axis", plane.Name);
            // The plane at x 8 takes that span, with its bubble end at (8,-5) and its free end at
            // (8,15).
            Assert.True(plane.BubbleEnd.IsAlmostEqualTo(new XYZ(8, -5, 0)) && plane.FreeEnd.IsAlmostEqualTo(new XYZ(8, 15, 0)));

            // The second entry gives both x and y and is refused at index 1; two planes in total
            // show the first entry was not kept.
            var refused = await Fail("create_reference_plane", """{"planes":[{"x":1},{"x":2,"y":3}]}""");
            Assert.Equal(1, (int)refused["data"]["planesIndex"]);
            Assert.Equal(2, new FilteredElementCollector(revit.Document).OfClass(typeof(ReferencePlane)).GetElementCount());
        }
    }
}

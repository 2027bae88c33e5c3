/*
 * Runs list_rooms, describe_spaces and create_spaces against MEP spaces made directly in a
 * RevitSession. The Space helper creates each space and sets its name and number through the
 * ROOM_NAME and ROOM_NUMBER parameters. The tests then compare the tool rows with those elements'
 * ids, numbers and level names. create_spaces is checked only for its refusals, in order: first
 * with no phase, then with a phase but no rooms.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Xunit;
using ZallaNix.Tests.McpHost;
using static ZallaNix.Tests.McpHost.RevitSession;
using static ZallaNix.Tests.Tools.ModelKit;

namespace ZallaNix.Tests.Tools
{
    /// <summary>Rooms and MEP spaces: list_rooms, describe_spaces, create_spaces.</summary>
    [Collection("Revit")]
    public class ModelSpaceTests
    {
        /// <summary>A space named and numbered through its parameters, as create_spaces names one.</summary>
        private static Space Space(RevitSession revit, Level level, string name, string number) => revit.Fill(doc =>
        {
            // Every space is created at plan point (1, 1). The tests tell spaces apart by number
            // and level, not by location.
            var space = doc.Create.NewSpace(level, null, new UV(1, 1));
            space.get_Parameter(BuiltInParameter.ROOM_NAME).Set(name);
            space.get_Parameter(BuiltInParameter.ROOM_NUMBER).Set(number);
            return space;
        });

        [Fact]
        public async Task ListRoomsListsSpacesFoundByNumberAndWarnsThatThereAreNoRooms()
        {
            using var revit = new RevitSession();
            // The level is renamed so the levelName column can be checked against a known value.
            var level = revit.Fill(doc => { var l = Level.Create(doc, 0); l.Name = "Ground"; return l; });
            var office = Space(revit, level, "Office", "101");
            Space(revit, level, "Store", "102");

            // "Office" does not contain "101", so this match shows that nameFilter also searches
            // the number.
            var answer = await Ok("list_rooms", """{"nameFilter":"101"}""");
            var row = answer["rooms"].Single();
            Assert.Equal((office.Id.Value, "space", "Office", "101", "Ground"),
                ((long)row["id"], (string)row["kind"], (string)row["name"], (string)row["number"], (string)row["levelName"]));
            // The document holds spaces but no rooms, so the answer carries exactly one warning,
            // about the missing rooms.
            Assert.Contains("NO rooms", (string)answer["warnings"].Single());
        }

        [Fact]
        public async Task DescribeSpacesFiltersByLevelAndNumber()
        {
            using var revit = new RevitSession();
            // Two levels, at elevations 0 and 12, each with one space numbered 101 or 201.
            var (ground, first) = revit.Fill(doc => (Level.Create(doc, 0), Level.Create(doc, 12)));
            Space(revit, ground, "Office", "101");
            var upper = Space(revit, first, "Office", "201");

            // levelId limits the answer to the space on the upper level.
            var spaces = (await Ok("describe_spaces", $$"""{"levelId":{{first.Id.Value}},"include":"summary"}"""))["spaces"];
            Assert.Equal((upper.Id.Value, "201"), ((long)spaces.Single()["spaceId"], (string)spaces.Single()["number"]));
            // "10" is in "101" but not in "201", so exactly one space matches.
            Assert.Equal("101", (string)(await Ok("describe_spaces", """{"nameFilter":"10"}"""))["spaces"].Single()["number"]);
            // A level's id passed as a space id is refused with NotASpace.
            Assert.Equal("NotASpace", (await Fail("describe_spaces", $$"""{"spaceIds":[{{ground.Id.Value}}]}""")).Kind());
        }

        [Fact]
        public async Task CreateSpacesNeedsAPhaseAndRoomsToCopy()
        {
            using var revit = new RevitSession();
            // An empty document has no phase, so the phase check fails before rooms are looked
            // for.
            Assert.Equal("NoPhase", (await Fail("create_spaces", "{}")).Kind());

            // Once a phase exists, the refusal moves on to the next requirement, rooms to copy.
            revit.Fill(doc => DocsKit.Made<Phase>(doc, "New Construction"));
            Assert.Equal("NoRooms", (await Fail("create_spaces", "{}")).Kind());
        }
    }
}

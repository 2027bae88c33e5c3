/*
 * Drives manage_families' ops (open_from_project, load_into_project, close, rename),
 * list_family_symbols and the single and batch instance-placement tools, checking each JSON reply
 * against the project and family documents. Loaded opens the Receptacle family document, loads it
 * into the project and adds a level at elevation 0, all inside revit.Fill, which runs the lambda
 * on the project document and returns its result. Symbol then finds a loaded type by name, so the
 * tests can hand its id to the tools. Failing calls go through RevitSession.Fail, and the error
 * kind is read from the reply's data.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Xunit;
using ZallaNix.MCP;
using ZallaNix.Tests.McpHost;

namespace ZallaNix.Tests.Tools
{
    /// <summary>manage_families' ops, the symbol list and instance placement, against the project and family documents.</summary>
    [Collection("Revit")]
    public class FamilyManageTests
    {
        private static (Document Family, Family Loaded, Level Level) Loaded(RevitSession revit)
        {
            var fam = FamilyDocs.Open(revit, "Receptacle");
            // The tuple carries the family document, the Family now in the project and the new
            // level; null is passed as the load options.
            return revit.Fill(doc => (fam, fam.LoadFamily(doc, null), Level.Create(doc, 0)));
        }

        /// <summary>
        /// SingleOrDefault returns null when no type has the name and throws if two share it.
        /// </summary>
        private static FamilySymbol Symbol(Family family, string name) =>
            family.GetFamilySymbolIds().Select(id => (FamilySymbol)family.Document.GetElement(id)).SingleOrDefault(s => s.Name == name);

        [Fact]
        public async Task OpenFromProjectGivesTheLoadedFamilysDocument()
        {
            using var revit = new RevitSession();
            var (fam, loaded, _) = Loaded(revit);
            // Closing the family document unsaved means open_from_project has to reopen it from
            // the project.
            fam.Close(false);

            // A symbol id (type B) is given instead of a family id; the tool is expected to reach
            // the owning family and reply with its document name and both types.
            var opened = await RevitSession.Ok("manage_families", $$"""{"op":"open_from_project","symbolId":{{Symbol(loaded, "B").Id.Value}}}""");
            Assert.Equal("Receptacle", (string)opened["familyDocument"]);
            Assert.Equal("project", (string)opened["openedFrom"]);
            Assert.Equal(new[] { "A", "B" }, opened["familyTypes"].Select(t => (string)t["name"]));
            Assert.True(FamilyDocOrigin.IsFromProject(fam));
            // Open again: the family tools reach it.
            Assert.Equal(20d, (double)(await RevitSession.Ok("get_family_parameter", """{"parameter":"Rating","familyType":"A"}"""))["parameter"]["current"]["value"]);
        }

        [Fact]
        public async Task LoadIntoProjectAddsNewTypesAndOverwritesValuesOnlyWhenAsked()
        {
            using var revit = new RevitSession();
            var (fam, loaded, _) = Loaded(revit);
            using (var t = new Transaction(fam, "edit"))
            {
                t.Start();
                // Set writes to the current type, so A is made current before Rating is changed to
                // 99.
                fam.FamilyManager.CurrentType = FamilyDocs.Type(fam, "A");
                fam.FamilyManager.Set(fam.FamilyManager.get_Parameter("Rating"), 99.0);
                fam.FamilyManager.NewType("C");
                t.Commit();
            }
            // Reads Rating from the project's copy of the type, not from the family document.
            double Rating(string type) => Symbol(loaded, type).LookupParameter("Rating").AsDouble();

            // Without overwriting, the project's existing type A keeps its Rating of 20, while the
            // new type C arrives with the 99 it was given.
            var result = await RevitSession.Ok("manage_families", """{"op":"load_into_project","familyDocument":"Receptacle"}""");
            // The family id is unchanged, so the reload updated the family already in the project
            // rather than adding a second one.
            Assert.Equal(loaded.Id.Value, (long)result["familyId"]);
            Assert.Equal(new[] { "A", "B", "C" }, result["symbols"].Select(s => (string)s["name"]));
            Assert.Equal(20d, Rating("A"));
            Assert.Equal(99d, Rating("C"));

            // This call omits familyDocument, and with overwriteParameterValues true, A's Rating
            // in the project becomes 99.
            await RevitSession.Ok("manage_families", """{"op":"load_into_project","overwriteParameterValues":true}""");
            Assert.Equal(99d, Rating("A"));
        }

        [Fact]
        public async Task CloseClosesTheFamilyDocumentButWillNotSaveOneOpenedFromAProject()
        {
            using var revit = new RevitSession();
            var (fam, loaded, _) = Loaded(revit);
            await RevitSession.Ok("manage_families", $$"""{"op":"open_from_project","familyId":{{loaded.Id.Value}}}""");

            // Saving is refused with FamilyHasNoPath because the document came from the project,
            // and the assert after it shows the document stayed open.
            var refused = await RevitSession.Fail("manage_families", """{"op":"close","save":true}""");
            Assert.Equal("FamilyHasNoPath", (string)refused["data"]["kind"]);
            Assert.True(fam.IsValidObject);

            // Closing without save succeeds: saved is false, the Document object becomes invalid
            // and the application no longer lists it.
            var closed = await RevitSession.Ok("manage_families", """{"op":"close","familyDocument":"Receptacle"}""");
            Assert.False((bool)closed["saved"]);
            Assert.False(fam.IsValidObject);
            Assert.DoesNotContain(fam, revit.Document.Application.Documents.Cast<Document>());
        }

        [Fact]
        public async Task RenameRenamesTheFamilyInTheProject()
        {
            using var revit = new RevitSession();
            var (_, loaded, _) = Loaded(revit);
            // A second family, Socket, is loaded so that a later rename can collide with it.
            revit.Fill(doc => FamilyDocs.Open(revit, "Socket").LoadFamily(doc, null));

            // familyId here carries the id of type A; the test expects the owning family to be
            // renamed and its old name returned.
            var renamed = await RevitSession.Ok("manage_families", $$"""{"op":"rename","familyId":{{Symbol(loaded, "A").Id.Value}},"newName":"Outlet"}""");
            Assert.Equal("Receptacle", (string)renamed["previousName"]);
            Assert.Equal("Outlet", loaded.Name);
            // "socket" is expected to clash with the loaded Socket family despite the case
            // difference, and the family keeps the name Outlet.
            var taken = await RevitSession.Fail("manage_families", """{"op":"rename","familyName":"Outlet","newName":"socket"}""");
            Assert.Equal("FamilyNameExists", (string)taken["data"]["kind"]);
            Assert.Equal("Outlet", loaded.Name);
        }

        [Fact]
        public async Task ListFamilySymbolsListsTheLoadedTypesOfACategory()
        {
            using var revit = new RevitSession();
            var (_, loaded, _) = Loaded(revit);
            // Lamp is placed in lighting fixtures so the category filter has something to leave
            // out.
            revit.Fill(doc => FamilyDocs.Open(revit, "Lamp", BuiltInCategory.OST_LightingFixtures).LoadFamily(doc, null));

            var symbols = await RevitSession.Ok("list_family_symbols", """{"category":"OST_ElectricalFixtures"}""");
            // The expected ids are sorted ascending, so the reply must list the symbols in id
            // order, and only Receptacle's.
            Assert.Equal(loaded.GetFamilySymbolIds().Select(id => id.Value).OrderBy(v => v), symbols["symbols"].Select(s => (long)s["symbolId"]));
            Assert.All(symbols["symbols"], s => Assert.Equal("Receptacle", (string)s["familyName"]));

            var families = await RevitSession.Ok("list_family_symbols", """{"detail":"families"}""");
            // With detail "families" the reply has one entry per family with its type count,
            // listed as Lamp then Receptacle.
            Assert.Equal(new[] { "Lamp:2", "Receptacle:2" }, families["families"].Select(f => (string)f["familyName"] + ":" + (int)f["typeCount"]));
        }

        [Fact]
        public async Task InsertFamilyInstancePlacesTheTypeOnTheLevel()
        {
            using var revit = new RevitSession();
            var (_, loaded, level) = Loaded(revit);
            var symbol = Symbol(loaded, "B");

            // The placement is wrapped in a "request" object; the point (5, 6, 0) is expected back
            // as the instance's location.
            var placed = await RevitSession.Ok("insert_family_instance", "{\"request\":{\"symbolId\":" + symbol.Id.Value + ",\"levelId\":" + level.Id.Value + ",\"location\":{\"x\":5,\"y\":6,\"z\":0}}}");
            var instance = (FamilyInstance)revit.Document.GetElement(new ElementId((long)placed["elementId"]));
            Assert.Equal(symbol.Id, instance.Symbol.Id);
            Assert.Equal(level.Id, instance.LevelId);
            Assert.True(new XYZ(5, 6, 0).IsAlmostEqualTo(((LocationPoint)instance.Location).Point));
        }

        [Fact]
        public async Task InsertBatchRollsBackOnAFailureUnlessToldToKeepGoing()
        {
            using var revit = new RevitSession();
            var (_, loaded, level) = Loaded(revit);
            // Builds one placement request on the test level at (x, 0, 0) for the given symbol id.
            string Request(long symbolId, int x) => "{\"symbolId\":" + symbolId + ",\"levelId\":" + level.Id.Value + ",\"location\":{\"x\":" + x + ",\"y\":0,\"z\":0}}";
            // The second request uses 99999, an id the test expects to match no symbol, so exactly
            // one of the two placements fails.
            string requests = "[" + Request(Symbol(loaded, "A").Id.Value, 1) + "," + Request(99999, 2) + "]";
            // Counts every FamilyInstance in the project, which shows whether placements survived.
            int Placed() => new FilteredElementCollector(revit.Document).OfClass(typeof(FamilyInstance)).GetElementCount();

            // By default a failure rolls back the whole batch, so even the valid first placement
            // is undone and no instance remains.
            var all = await RevitSession.Ok("insert_family_instances_batch", "{\"requests\":" + requests + "}");
            Assert.True((bool)all["rolledBack"]);
            Assert.Equal(0, Placed());

            // With stopOnError false, the valid request is kept and the failing one is only
            // reported: 1 inserted, 1 failed, 1 instance in the project.
            var kept = await RevitSession.Ok("insert_family_instances_batch", "{\"stopOnError\":false,\"requests\":" + requests + "}");
            Assert.Equal(1, (int)kept["insertedCount"]);
            Assert.Equal(1, (int)kept["failedCount"]);
            Assert.Equal(1, Placed());
        }
    }
}

/*
 * Tests the family tools against family documents that FamilyDocs opens beside the project in the
 * same Revit application. FamilyDocs.Open builds a family with two types and three parameters and
 * leaves it open. The tools, called through RevitSession.Ok or Fail, act on that family, and the
 * tests then read its FamilyManager directly to see each change. Type and Rating are the read
 * helpers these checks use.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Tests.McpHost;

namespace ZallaNix.Tests.Tools
{
    /// <summary>Family documents as the family tools' tests open them beside the project.</summary>
    internal static class FamilyDocs
    {
        /// <summary>A family with types A (Rating 20, Width 2 ft, Note "first") and B (Rating 30), B current.</summary>
        public static Document Open(RevitSession revit, string title, BuiltInCategory category = BuiltInCategory.OST_ElectricalFixtures)
        {
            // The family document takes the caller's title; associate_parameter names its target
            // by that title.
            var fam = new Document(revit.Document.Application, title, true);
            // using var disposes the transaction when the method ends, after the commit.
            using var t = new Transaction(fam, "family setup");
            t.Start();
            fam.OwnerFamily.FamilyCategory = fam.Settings.Categories.get_Item(category);
            var fm = fam.FamilyManager;
            // Type A is made first, so the values set just below go to A as the current type.
            fm.NewType("A");
            var rating = fm.AddParameter("Rating", GroupTypeId.ElectricalLoads, SpecTypeId.Number, false);
            var width = fm.AddParameter("Width", GroupTypeId.Geometry, SpecTypeId.Length, false);
            // Note is the only instance parameter; Rating and Width are type parameters.
            var note = fm.AddParameter("Note", GroupTypeId.Text, SpecTypeId.String.Text, true);
            fm.Set(rating, 20.0);
            fm.Set(width, 2.0);
            fm.Set(note, "first");
            // Creating B makes it the current type, so Rating 30 is set on B, and B stays current
            // for the tests.
            fm.NewType("B");
            fm.Set(rating, 30.0);
            t.Commit();
            // The document is left open for the tests and tools to use.
            return fam;
        }

        /// <summary>
        /// Exact, case-sensitive match; gives null when no type has the name, as after a rename or
        /// a delete.
        /// </summary>
        public static FamilyType Type(Document fam, string name) => fam.FamilyManager.Types.Cast<FamilyType>().SingleOrDefault(t => t.Name == name);

        /// <summary>
        /// Reads Rating from a type without making that type current.
        /// </summary>
        public static double? Rating(Document fam, string type) => Type(fam, type).AsDouble(fam.FamilyManager.get_Parameter("Rating"));
    }

    /// <summary>edit_family's ops and the family reads, against the family document's FamilyManager.</summary>
    [Collection("Revit")]
    public class FamilyEditTests
    {
        [Fact]
        public async Task SetParameterWritesTheNamedTypesAndKeepsTheCurrentType()
        {
            using var revit = new RevitSession();
            var fam = FamilyDocs.Open(revit, "Receptacle");

            // Per-type edits: "b" still finds B, so type names match ignoring case, and
            // appliedToTypeCount counts both types.
            var applied = await RevitSession.Ok("edit_family", """{"op":"set_parameter","parameter":"Rating","edits":[{"familyType":"A","value":21},{"familyType":"b","value":31}]}""");
            Assert.Equal(2, (int)applied["appliedToTypeCount"]);
            Assert.Equal(21d, FamilyDocs.Rating(fam, "A"));
            Assert.Equal(31d, FamilyDocs.Rating(fam, "B"));
            // Writing other types doesn't change which type is current.
            Assert.Equal("B", fam.FamilyManager.CurrentType.Name);

            // The single-type form gives value and familyType at the top level.
            await RevitSession.Ok("edit_family", """{"op":"set_parameter","parameter":"Rating","value":5,"familyType":"A"}""");
            Assert.Equal(5d, FamilyDocs.Rating(fam, "A"));
            Assert.Equal(31d, FamilyDocs.Rating(fam, "B"));
        }

        [Fact]
        public async Task AFormulaDrivenParameterRefusesAValueUntilTheFormulaIsCleared()
        {
            using var revit = new RevitSession();
            var fam = FamilyDocs.Open(revit, "Receptacle");
            var rating = fam.FamilyManager.get_Parameter("Rating");

            // A formula belongs to the parameter itself, so it is shared by every type.
            await RevitSession.Ok("edit_family", """{"op":"set_parameter","parameter":"Rating","formula":"Width * 2"}""");
            Assert.Equal("Width * 2", rating.Formula);
            // Fail returns the error; a value for a formula-driven parameter is refused, and B's
            // Rating stays 30.
            var refused = await RevitSession.Fail("edit_family", """{"op":"set_parameter","parameter":"Rating","value":7}""");
            Assert.Equal("DeterminedByFormula", (string)refused["data"]["kind"]);
            Assert.Equal(30d, FamilyDocs.Rating(fam, "B"));

            // A null formula clears it, after which the same value, 7, is accepted and written to
            // the current type, B.
            await RevitSession.Ok("edit_family", """{"op":"set_parameter","parameter":"Rating","formula":null}""");
            Assert.False(rating.IsDeterminedByFormula);
            await RevitSession.Ok("edit_family", """{"op":"set_parameter","parameter":"Rating","value":7}""");
            Assert.Equal(7d, FamilyDocs.Rating(fam, "B"));
        }

        [Fact]
        public async Task AddRenameAndDeleteParameterChangeTheFamilysParameters()
        {
            using var revit = new RevitSession();
            var fam = FamilyDocs.Open(revit, "Receptacle");
            var fm = fam.FamilyManager;

            // Integer parameterType gives Integer storage, and isInstance true makes an instance
            // parameter.
            var added = await RevitSession.Ok("edit_family", """{"op":"add_parameter","name":"Poles","parameterType":"Integer","isInstance":true}""");
            var poles = fm.get_Parameter("Poles");
            Assert.Equal(StorageType.Integer, poles.StorageType);
            Assert.True(poles.IsInstance);
            // No group given: the parameter goes under General.
            Assert.Equal(GroupTypeId.General, poles.Definition.GetGroupTypeId());
            Assert.Equal("General", (string)added["parameter"]["group"]);
            // Adding a parameter under a name that already exists is refused.
            var duplicate = await RevitSession.Fail("edit_family", """{"op":"add_parameter","name":"Rating","parameterType":"Number"}""");
            Assert.Equal("FamilyParameterExists", (string)duplicate["data"]["kind"]);

            await RevitSession.Ok("edit_family", """{"op":"rename_parameter","parameter":"Poles","newName":"Pole Count"}""");
            Assert.Null(fm.get_Parameter("Poles"));
            // Renaming keeps the same FamilyParameter object under the new name.
            Assert.Same(poles, fm.get_Parameter("Pole Count"));

            await RevitSession.Ok("edit_family", """{"op":"delete_parameter","parameter":"Pole Count"}""");
            Assert.Null(fm.get_Parameter("Pole Count"));
        }

        [Fact]
        public async Task AssociateParameterLinksANestedElementsParameterThenUnlinksIt()
        {
            using var revit = new RevitSession();
            // Lamp is opened first so that it can be loaded into Receptacle as a nested family.
            var lamp = FamilyDocs.Open(revit, "Lamp", BuiltInCategory.OST_LightingFixtures);
            var fam = FamilyDocs.Open(revit, "Receptacle");
            Parameter nestedNote;
            using (var t = new Transaction(fam, "nest"))
            {
                t.Start();
                // The lamp's first type is activated before placing it; the placed instance's Note
                // parameter is the one the test links.
                var symbol = (FamilySymbol)fam.GetElement(lamp.LoadFamily(fam, null).GetFamilySymbolIds().First());
                symbol.Activate();
                nestedNote = fam.FamilyCreate.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural).LookupParameter("Note");
                t.Commit();
            }
            // Lamp is closed once loaded; Receptacle still holds the loaded family.
            lamp.Close(false);
            // The nested instance's id, taken from the parameter's element, is what the tool is
            // told.
            long id = nestedNote.Element.Id.Value;

            // changed true reports that a link was made.
            var linked = await RevitSession.Ok("edit_family", $$"""{"op":"associate_parameter","familyDocument":"Receptacle","elementId":{{id}},"elementParameter":"Note","familyParameter":"Note"}""");
            Assert.True((bool)linked["changed"]);
            // The nested Note now resolves to Receptacle's own Note family parameter.
            Assert.Same(fam.FamilyManager.get_Parameter("Note"), fam.FamilyManager.GetAssociatedFamilyParameter(nestedNote));

            // unlink true removes the association, with no familyParameter given.
            await RevitSession.Ok("edit_family", $$"""{"op":"associate_parameter","familyDocument":"Receptacle","elementId":{{id}},"elementParameter":"Note","unlink":true}""");
            Assert.Null(fam.FamilyManager.GetAssociatedFamilyParameter(nestedNote));
        }

        [Fact]
        public async Task CreateRenameAndDeleteTypeChangeTheFamilysTypes()
        {
            using var revit = new RevitSession();
            var fam = FamilyDocs.Open(revit, "Receptacle");

            // The new type takes copyFrom's values, not the current type's.
            await RevitSession.Ok("edit_family", """{"op":"create_type","name":"C","copyFrom":"A"}""");
            Assert.Equal(20d, FamilyDocs.Rating(fam, "C"));

            // Renaming keeps the values: D has C's Rating of 20, and C no longer exists.
            await RevitSession.Ok("edit_family", """{"op":"rename_type","familyType":"C","newName":"D"}""");
            Assert.Null(FamilyDocs.Type(fam, "C"));
            Assert.Equal(20d, FamilyDocs.Rating(fam, "D"));

            await RevitSession.Ok("edit_family", """{"op":"delete_type","familyType":"D"}""");
            // Deleting D and then A leaves only B, the current type.
            await RevitSession.Ok("edit_family", """{"op":"delete_type","familyType":"A"}""");
            Assert.Equal(new[] { "B" }, fam.FamilyManager.Types.Cast<FamilyType>().Select(t => t.Name));
            // A family must keep at least one type, so deleting B is refused.
            var last = await RevitSession.Fail("edit_family", """{"op":"delete_type","familyType":"B"}""");
            Assert.Equal("LastFamilyType", (string)last["data"]["kind"]);
        }

        [Fact]
        public async Task GetFamilyParameterGivesItsValueOnEveryType()
        {
            using var revit = new RevitSession();
            FamilyDocs.Open(revit, "Receptacle");

            // "rating" finds Rating, whose name comes back as stored; current is the value on the
            // named type A, not on the current type B.
            var read = await RevitSession.Ok("get_family_parameter", """{"parameter":"rating","familyType":"A"}""");
            Assert.Equal("Rating", (string)read["parameter"]["name"]);
            Assert.Equal(20d, (double)read["parameter"]["current"]["value"]);
            // valuesByType lists every type in order: A:20, then B:30.
            Assert.Equal(new[] { "A:20", "B:30" }, read["valuesByType"].Select(v => (string)v["familyType"] + ":" + (double)v["value"]));
        }

        [Fact]
        public async Task DescribeFamilyTypeGivesEachTypesRevitParameters()
        {
            using var revit = new RevitSession();
            FamilyDocs.Open(revit, "Receptacle");

            // Z names no type and is left out of types rather than refused.
            var described = await RevitSession.Ok("describe_family_type", """{"familyTypes":["A","B","Z"],"includeDorleRa":false}""");
            var types = described["types"];
            Assert.Equal(new[] { "A", "B" }, types.Select(t => (string)t["familyType"]));
            double Rating(JToken type) => (double)type["revitParameters"]["parameters"].Single(p => (string)p["name"] == "Rating")["current"]["value"];
            Assert.Equal(20d, Rating(types[0]));
            Assert.Equal(30d, Rating(types[1]));
            var width = types[0]["revitParameters"]["parameters"].Single(p => (string)p["name"] == "Width")["current"];
            // Width is stored as 2 in Revit's internal length unit, feet, and is reported as value
            // 2 with unit "ft".
            Assert.Equal("2 ft", (double)width["value"] + " " + (string)width["unit"]);
            // B is the type marked current among the available types.
            Assert.Equal("B", (string)described["availableFamilyTypes"].Single(t => (bool)t["isCurrent"])["name"]);
        }

        [Fact]
        public void AFamilyReadForTheFirstTimeGetsTheLatestDefaultsOnly()
        {
            // No tool is called here: the family info of a family read for the first time carries
            // the latest DMFamilyVersion's update number and an empty custom breaker size.
            using var revit = new RevitSession();
            var info = ElementInfo.GetFamilyInfo(FamilyDocs.Open(revit, "Receptacle").OwnerFamily);
            Assert.Equal(Utilities.DMFamilyVersion.Latest.UpdateNumber, info.GetInt("iVersion"));
            Assert.Equal("", info.GetString("sxEqu_customBreakerSize"));
        }
    }
}

/*
 * Covers the element tools query_model, get_element_data, delete_elements, set_parameter and
 * rename_type on documents built from levels, placed family instances and electrical circuits.
 * Each test calls a tool with a JSON string and checks both the answer and the document, so
 * returned ids, counts and warnings are compared with the real elements. Parameter errors are
 * recognised by the JSON-RPC invalid-params code -32602, and other refusals by their kind.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Xunit;
using ZallaNix.Tests.McpHost;
using static ZallaNix.Tests.McpHost.RevitSession;
using static ZallaNix.Tests.Tools.ModelKit;

namespace ZallaNix.Tests.Tools
{
    /// <summary>Reading and editing elements: query_model, get_element_data, delete_elements, set_parameter, rename_type.</summary>
    [Collection("Revit")]
    public class ModelElementTests
    {
        [Fact]
        public async Task QueryModelFiltersByCategoryFamilyAndLevel()
        {
            using var revit = new RevitSession();
            var (ground, first) = revit.Fill(doc => (Level.Create(doc, 0), Level.Create(doc, 12)));
            // The levels are named in a second Fill, after both exist.
            revit.Fill(doc => { ground.Name = "Ground"; first.Name = "First"; return 0; });
            var desk = Family(revit, "Desk", BuiltInCategory.OST_GenericModel, "Small")[0];
            var lamp = Family(revit, "Lamp", BuiltInCategory.OST_LightingFixtures, "LED")[0];
            // Two desks sit on different levels, and a lamp of another category shares First with
            // the second desk.
            var a = Place(revit, desk, new XYZ(0, 0, 0), ground);
            var b = Place(revit, desk, new XYZ(5, 0, 12), first);
            Place(revit, lamp, new XYZ(0, 0, 12), first);

            // The category filter returns both desks and not the lamp, and the breakdown keys
            // families as "Family: Type".
            var desks = (await Ok("query_model", """{"categories":["OST_GenericModel"]}"""))["results"];
            Assert.Equal(new[] { a.Id.Value, b.Id.Value }, desks["elementIds"].Select(t => (long)t));
            Assert.Equal(2, (int)desks["analysis"]["familyBreakdown"]["Desk: Small"]);

            // The snake_case key is accepted too; "first" and "des" match without regard to case
            // and by part of the name, leaving only the desk on First.
            var onFirst = await Ok("query_model", """{"level_name_filters":["first"],"familyNameFilters":["des"]}""");
            Assert.Equal(b.Id.Value, (long)onFirst["results"]["elementIds"].Single());

            // A level filter that matches no level still succeeds but adds a warning, while an
            // unknown category is a parameter error.
            var none = await Ok("query_model", """{"levelNameFilters":["Roof"]}""");
            Assert.Equal("LevelNameFilterMatchedNothing", (string)none["warnings"][0]["kind"]);
            Assert.Equal(-32602, (int)(await Fail("query_model", """{"categories":["OST_Nothing"]}"""))["code"]);
        }

        [Fact]
        public async Task GetElementDataDescribesFoundElementsAndFlagsMissingOnes()
        {
            using var revit = new RevitSession();
            var level = revit.Fill(doc => { var l = Level.Create(doc, 0); l.Name = "Ground"; return l; });
            var desk = Place(revit, Family(revit, "Desk", BuiltInCategory.OST_GenericModel, "Small")[0], XYZ.Zero, level);
            revit.Fill(doc => desk.LookupParameter("Mount Height").Set(2.5));

            // Three dollar signs make interpolation need three braces, so the JSON's closing "}}"
            // stays literal; 999999 is an id with no element.
            var answer = await Ok("get_element_data",
                $$$"""{"elementIds":[{{{desk.Id.Value}}},999999],"outputOptions":{"parametersOutputType":"SpecificParameters","specificParameterNames":["Mount Height"]}}""");
            var info = answer["results"][0];
            Assert.Equal(("Desk", "Small", "Ground"), ((string)info["basicElementInfo"]["familyName"], (string)info["basicElementInfo"]["typeName"], (string)info["basicElementInfo"]["levelName"]));
            Assert.Contains("2.5", info["parameters"].ToString());
            // The missing id still gets an entry, marked not found, and only the desk counts as
            // resolved.
            Assert.False((bool)answer["results"][1]["found"]);
            Assert.Equal(1, (int)answer["resolvedCount"]);
        }

        [Fact]
        public async Task DeleteElementsRemovesWhatDependsOnThemAndReportsMissingIds()
        {
            using var revit = new RevitSession();
            var desk = Family(revit, "Desk", BuiltInCategory.OST_GenericModel, "Small")[0];
            var placed = Place(revit, desk, XYZ.Zero);

            // Deleting the family symbol also removes the instance placed from it, so both ids
            // come back as deleted; 424242 matches nothing and is listed as not found.
            var answer = await Ok("delete_elements", $$"""{"elementIds":[{{desk.Id.Value}},424242]}""");
            Assert.Equal(new[] { desk.Id.Value, placed.Id.Value }, answer["deletedElementIds"].Select(t => (long)t).OrderBy(v => v));
            Assert.Equal(424242L, (long)answer["notFoundElementIds"].Single());
            Assert.Null(revit.Document.GetElement(placed.Id));
        }

        [Fact]
        public async Task DeleteElementsReportsACircuitLeftWithoutLoadsAndDeletesItOnRequest()
        {
            using var revit = new RevitSession();
            var panel = Place(revit, Family(revit, "Panel", BuiltInCategory.OST_ElectricalEquipment, "225A")[0], XYZ.Zero);
            var outlet = Family(revit, "Outlet", BuiltInCategory.OST_ElectricalFixtures, "Duplex")[0];
            var (a, b, c, d) = (Place(revit, outlet, XYZ.BasisX), Place(revit, outlet, XYZ.BasisY), Place(revit, outlet, XYZ.BasisZ), Place(revit, outlet, XYZ.Zero));
            // Three circuits are set up on the panel: a and b share the first, while c and d each
            // have their own.
            var circuits = revit.Fill(doc => new[] { new[] { a, b }, new[] { c }, new[] { d } }.Select(loads =>
            {
                var circuit = ElectricalSystem.Create(doc, loads.Select(l => l.Id).ToList(), ElectricalSystemType.PowerCircuit);
                circuit.SelectPanel(panel);
                return circuit;
            }).ToArray());

            // Deleting a leaves the first circuit with b, but deleting c empties the second, which
            // is reported and kept by default.
            var kept = await Ok("delete_elements", $$"""{"elementIds":[{{a.Id.Value}},{{c.Id.Value}}]}""");
            Assert.Equal(circuits[1].Id.Value, (long)kept["orphanedCircuits"].Single()["circuitId"]);
            Assert.NotNull(revit.Document.GetElement(circuits[1].Id));

            // With deleteOrphanedCircuits set, the third circuit, emptied by removing d, is
            // deleted as well.
            var dropped = await Ok("delete_elements", $$"""{"elementIds":[{{d.Id.Value}}],"deleteOrphanedCircuits":true}""");
            Assert.Equal(circuits[2].Id.Value, (long)dropped["deletedOrphanedCircuitIds"].Single());
            Assert.Null(revit.Document.GetElement(circuits[2].Id));
        }

        [Fact]
        public async Task SetParameterWritesInTheGivenUnitAndRefusesAMissingParameter()
        {
            using var revit = new RevitSession();
            var symbol = Family(revit, "Desk", BuiltInCategory.OST_GenericModel, "Small")[0];
            var a = Place(revit, symbol, XYZ.Zero);
            var b = Place(revit, symbol, XYZ.BasisX);

            // 1524 mm is 5 feet, the internal length unit, so the stored double is 5.
            await Ok("set_parameter", $$"""{"elementId":{{a.Id.Value}},"parameter":"Mount Height","value":"1524 mm"}""");
            Assert.Equal(5d, a.LookupParameter("Mount Height").AsDouble(), 9);

            // A bare number is taken in internal units and written to every listed element.
            var batch = await Ok("set_parameter", $$"""{"elementIds":[{{a.Id.Value}},{{b.Id.Value}}],"parameter":"Mount Height","value":3}""");
            Assert.Equal((3d, 3d), (a.LookupParameter("Mount Height").AsDouble(), b.LookupParameter("Mount Height").AsDouble()));

            // A parameter the element lacks is a parameter error.
            var refused = await Fail("set_parameter", $$"""{"elementId":{{a.Id.Value}},"parameter":"Colour","value":"red"}""");
            Assert.Equal(-32602, (int)refused["code"]);

            // stopOnError undoes the rows written before the failing one.
            var rolled = await Ok("set_parameter", $$"""{"edits":[{"elementId":{{a.Id.Value}},"parameter":"Mount Height","value":7},{"elementId":{{b.Id.Value}},"parameter":"Colour","value":"red"}],"stopOnError":true}""");
            // The call still succeeds, with a note rather than a failure.
            Assert.NotNull(rolled["note"]);
            Assert.Equal(3d, a.LookupParameter("Mount Height").AsDouble());
        }

        [Fact]
        public async Task RenameTypeRenamesByFamilyAndTypeNameAndRefusesATakenName()
        {
            using var revit = new RevitSession();
            var symbols = Family(revit, "Desk", BuiltInCategory.OST_GenericModel, "Small", "Large");

            // Family and type names are matched without regard to case.
            var renamed = await Ok("rename_type", """{"familyName":"desk","typeName":"small","newName":"Compact"}""");
            Assert.True((bool)renamed["renamed"]);
            Assert.Equal("Compact", symbols[0].Name);

            // The new name "large" collides with the existing Large type despite the case, and the
            // name stays Compact.
            var clash = await Fail("rename_type", $$"""{"typeId":{{symbols[0].Id.Value}},"newName":"large"}""");
            Assert.Equal("TypeNameExists", clash.Kind());
            Assert.Equal("Compact", symbols[0].Name);
        }
    }
}

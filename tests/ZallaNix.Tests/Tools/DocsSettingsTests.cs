/*
 * Tests the project-wide tools: phases, warnings, links, worksharing, project information, units
 * and the edit_project_settings ops. Each test opens a fresh RevitSession, optionally seeds
 * content inside Fill, and calls a tool through Ok or Fail. Revit-made elements such as phases and
 * link types are built with DocsKit's reflection helpers, because they have no public constructor.
 * Edit adds the op to a payload for edit_project_settings, and expected refusals go straight to
 * Fail.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Tests.McpHost;
using static ZallaNix.Tests.McpHost.RevitSession;
using static ZallaNix.Tests.Tools.DocsKit;

namespace ZallaNix.Tests.Tools
{
    /// <summary>Project-wide facts and settings: list_phases, list_warnings, list_links, describe_worksharing, set_workset, describe_project_settings, edit_project_settings.</summary>
    [Collection("Revit")]
    public class DocsSettingsTests
    {
        /// <summary>
        /// Edit mutates the JObject it is given, adding "op". Because it routes through Ok, an
        /// error answer fails the test at that point.
        /// </summary>
        private static Task<JToken> Edit(string op, JObject args)
        {
            args["op"] = op;
            return Ok("edit_project_settings", args.ToString());
        }

        [Fact]
        public async Task ListPhasesGivesThePhasesInProjectOrder()
        {
            using var revit = new RevitSession();
            // The two phases are created in this order. The answer is expected to list them in the
            // same order, with sequence numbers 0 and 1 and their ids.
            var ids = revit.Fill(doc => new[] { Made<Phase>(doc, "Existing").Id.Value, Made<Phase>(doc, "New Construction").Id.Value });

            var phases = (await Ok("list_phases"))["phases"];
            Assert.Equal(new[] { ("Existing", 0, ids[0]), ("New Construction", 1, ids[1]) },
                phases.Select(p => ((string)p["name"], (int)p["sequenceNumber"], (long)p["id"])));
        }

        [Fact]
        public async Task ListWarningsGroupsNothingInAModelWithoutWarnings()
        {
            using var revit = new RevitSession();
            // There is no Fill here: an untouched document is expected to report 0 total warnings
            // in 0 groups.
            var warnings = await Ok("list_warnings");
            Assert.Equal((0, 0), ((int)warnings["totalWarningsInModel"], (int)warnings["groupCount"]));
        }

        [Fact]
        public async Task ListLinksGroupsLinkInstancesUnderTheirType()
        {
            using var revit = new RevitSession();
            var (type, instance) = revit.Fill(doc =>
            {
                // RevitLinkType and RevitLinkInstance are built through their non-public
                // constructors. The instance is tied to the type with the non-public SetTypeId,
                // because nothing public sets it.
                var t = Made<RevitLinkType>(doc);
                t.Name = "Architectural.rvt";
                var i = Made<RevitLinkInstance>(doc);
                SetTypeId(i, t.Id);
                return (t, i);
            });

            // With kind "revit", the answer lists no CAD links. "cadLinks" is absent, not an empty
            // array, and the one link type reports isLoaded false.
            var links = await Ok("list_links", """{"kind":"revit"}""");
            var link = links["revitLinks"].Single();
            Assert.Equal((type.Id.Value, "Architectural.rvt", false), ((long)link["typeId"], (string)link["name"], (bool)link["isLoaded"]));
            Assert.Equal(instance.Id.Value, (long)link["instances"].Single()["instanceId"]);
            Assert.Null(links["cadLinks"]);
        }

        [Fact]
        public async Task WorksharingIsReportedAbsentAndWorksetsRefused()
        {
            using var revit = new RevitSession();
            // A new session's document is not workshared, so the answer leaves out "worksets"
            // entirely.
            var described = await Ok("describe_worksharing");
            Assert.False((bool)described["isWorkshared"]);
            Assert.Null(described["worksets"]);

            // Both the numeric error code -32003 and the kind NotWorkshared are pinned, so a
            // change to either breaks this test.
            var refused = await Fail("set_workset", """{"activeWorksetName":"Electrical"}""");
            Assert.Equal((-32003, "NotWorkshared"), ((int)refused["code"], Kind(refused)));
        }

        [Fact]
        public async Task DescribeProjectSettingsReadsProjectInformation()
        {
            using var revit = new RevitSession();
            // The comments parameter of ProjectInformation is written inside Fill. The describe
            // call can then find it by its BuiltInParameter name.
            revit.Fill(doc => doc.ProjectInformation.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("Main Street Clinic"));

            // Asking only for the project_info section leaves "units" out of the answer.
            var settings = await Ok("describe_project_settings", """{"sections":["project_info"]}""");
            var row = settings["projectInfo"]["parameters"].Single(p => (string)p["builtInParameter"] == "ALL_MODEL_INSTANCE_COMMENTS");
            Assert.Equal("Main Street Clinic", (string)row["value"]);
            Assert.Null(settings["units"]);
        }

        [Fact]
        public async Task DescribeProjectSettingsListsTheCommonUnitsByDefault()
        {
            using var revit = new RevitSession();
            // With no arguments, units are part of the answer. The specs are sorted before
            // comparing, so only the set Area, Distance, Length and Volume is pinned, not the
            // answer's order.
            var units = (await Ok("describe_project_settings"))["units"];
            Assert.Contains("Electrical", units["disciplines"].Values<string>());
            Assert.Equal(new[] { "Area", "Distance", "Length", "Volume" }, units["specs"].Select(s => (string)s["spec"]).OrderBy(s => s));
            Assert.Equal("Feet", (string)units["specs"].Single(s => (string)s["spec"] == "Length")["unit"]);
        }

        [Fact]
        public async Task ProjectInfoSetsTheNamedParameters()
        {
            using var revit = new RevitSession();
            // The Parameter object is kept so its value can be read after the edit. It starts as
            // "old", so the change record shows a distinct before and after.
            var number = revit.Fill(doc => { var p = doc.ProjectInformation.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS); p.Set("old"); return p; });

            var changed = await Edit("project_info", JObject.Parse("""{"values":{"ALL_MODEL_INSTANCE_COMMENTS":"2024-017"}}"""));
            Assert.Equal("2024-017", number.AsString());
            Assert.Equal(("old", "2024-017"), ((string)changed["changes"].Single()["before"], (string)changed["changes"].Single()["after"]));

            // A key that names no parameter is refused with kind BadParameter.
            Assert.Equal("BadParameter", Kind(await Fail("edit_project_settings", """{"op":"project_info","values":{"No Such Parameter":"x"}}""")));
        }

        [Fact]
        public async Task UnitsSetsASpecsDisplayUnit()
        {
            using var revit = new RevitSession();
            // Length becomes Millimeters with accuracy 1. This is read back from the document's
            // Units through GetFormatOptions.
            await Edit("units", JObject.Parse("""{"specs":[{"spec":"Length","unit":"Millimeters","accuracy":1}]}"""));
            var length = revit.Document.GetUnits().GetFormatOptions(SpecTypeId.Length);
            Assert.Equal((UnitTypeId.Millimeters, 1d), (length.GetUnitTypeId(), length.Accuracy));
        }

        [Fact]
        public async Task ObjectStyleSetsACategorysLineWeightAndColour()
        {
            using var revit = new RevitSession();
            // The hex colour "#FF0000" is expected as red 255, green 0 and blue 0. The weight of 5
            // is read as the projection line weight.
            await Edit("object_style", JObject.Parse("""{"styles":[{"category":"OST_LightingFixtures","projectionLineWeight":5,"lineColor":"#FF0000"}]}"""));
            var lights = revit.Document.Settings.Categories.get_Item(BuiltInCategory.OST_LightingFixtures);
            Assert.Equal(5, lights.GetLineWeight(GraphicsStyleType.Projection));
            Assert.Equal((255, 0, 0), ((int)lights.LineColor.Red, (int)lights.LineColor.Green, (int)lights.LineColor.Blue));
        }

        [Fact]
        public async Task LineStyleCreatesASubcategoryOfLines()
        {
            using var revit = new RevitSession();
            // create:true adds "E-Homerun" as a subcategory of the Lines category. Its lineWeight
            // lands on the projection weight.
            await Edit("line_style", JObject.Parse("""{"styles":[{"name":"E-Homerun","create":true,"lineWeight":3}]}"""));
            var style = revit.Document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).SubCategories.get_Item("E-Homerun");
            Assert.Equal(3, style.GetLineWeight(GraphicsStyleType.Projection));
        }

        [Fact]
        public async Task LinePatternCreatesAPatternFromItsSegments()
        {
            using var revit = new RevitSession();
            // Segment lengths are given in inches and stored in feet. For example, 0.25 in becomes
            // 0.25/12 ≈ 0.02083 ft and 0.125 in becomes ≈ 0.01042 ft. Single() relies on the new
            // document having no other LinePatternElement.
            var made = await Edit("line_pattern", JObject.Parse("""{"name":"E-Hidden","segments":[{"kind":"dash","lengthInches":0.25},{"kind":"space","lengthInches":0.125}]}"""));
            Assert.True((bool)made["created"]);
            var pattern = new FilteredElementCollector(revit.Document).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>().Single();
            Assert.Equal("E-Hidden", pattern.Name);
            Assert.Equal(new[] { (LinePatternSegmentType.Dash, 0.25 / 12), (LinePatternSegmentType.Space, 0.125 / 12) },
                pattern.GetLinePattern().GetSegments().Select(s => (s.Type, s.Length)));
        }

        [Fact]
        public async Task TextTypeCreatesAMissingTypeFromTheDefault()
        {
            using var revit = new RevitSession();
            // The tool copies a missing text type from the document's default TextNoteType, so the
            // default is registered here through SetDefaultElementTypeId.
            var source = revit.Fill(doc => { var t = new TextNoteType(doc) { Name = "3/32\" Arial" }; doc.SetDefaultElementTypeId(ElementTypeGroup.TextNoteType, t.Id); return t; });

            // sizeInches 0.125 is stored as 0.125/12 ≈ 0.01042 ft in TEXT_SIZE. bold true is
            // stored as integer 1 in TEXT_STYLE_BOLD.
            var made = await Edit("text_type", JObject.Parse("""{"name":"E-Notes","sizeInches":0.125,"bold":true}"""));
            Assert.True((bool)made["created"]);
            var type = new FilteredElementCollector(revit.Document).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().Single(t => t.Name == "E-Notes");
            Assert.Equal((0.125 / 12, 1), (type.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble(), type.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD).AsInteger()));
        }

        [Fact]
        public async Task GlobalParameterCreatesOneWithItsValueAndRefusesATakenName()
        {
            using var revit = new RevitSession();
            // The new global parameter is found by name. Its DoubleParameterValue is compared to 3
            // at nine decimal places.
            await Edit("global_parameter", JObject.Parse("""{"action":"create","name":"Clearance","dataType":"Length","value":3}"""));
            var gp = (GlobalParameter)revit.Document.GetElement(GlobalParametersManager.FindByName(revit.Document, "Clearance"));
            Assert.Equal(3d, ((DoubleParameterValue)gp.GetValue()).Value, 9);

            // A second create with the same name is refused with NameInUse, even though this
            // request carries no value.
            var taken = await Fail("edit_project_settings", """{"op":"global_parameter","action":"create","name":"Clearance","dataType":"Length"}""");
            Assert.Equal("NameInUse", Kind(taken));
        }
    }
}

/*
 * Builds family and project content in a live RevitSession, calls the graphic-family tools and
 * list_family_connectors by name with JSON arguments through RevitSession.Ok, then checks both the
 * JSON reply and the Revit documents themselves. Graphic is the shared fixture: a detail-component
 * family with types Std and Large and two origin-defining reference planes that cross at (0, 2)
 * rather than at (0, 0). Several tests pass "{}" or omit familyDocument and still expect the tool
 * to act on the family Graphic just made, while Receptacle, opened through FamilyDocs.Open, is
 * named explicitly when it is the target. The class sits in the "Revit" xUnit collection, so its
 * tests do not run in parallel with others in that collection.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Xunit;
using ZallaNix.Tests.McpHost;

namespace ZallaNix.Tests.Tools
{
    /// <summary>The graphic-family tools and the connector list, against a detail-item family document.</summary>
    [Collection("Revit")]
    public class FamilyGraphicTests
    {
        /// <summary>A detail item with types Std and Large and two Defines-Origin planes crossing at (0, 2).</summary>
        private static Document Graphic(RevitSession revit)
        {
            // The document name "Graphic" is what create_detail_lines later passes as
            // familyDocument to pick this family.
            var fam = new Document(revit.Document.Application, "Graphic", true);
            using var t = new Transaction(fam, "graphic setup");
            t.Start();
            // The detail-component category is why check_graphic_family reports no NotADetailItem
            // issue here, while it raises one as an error for Receptacle.
            fam.OwnerFamily.FamilyCategory = fam.Settings.Categories.get_Item(BuiltInCategory.OST_DetailComponents);
            fam.FamilyManager.NewType("Std");
            fam.FamilyManager.NewType("Large");
            // Running from (0,-1,0) to (0,1,0), this plane lies on x = 0, and the second plane
            // lies on y = 2, so the two cross at (0, 2); being off (0, 0) is what produces the
            // OriginOffset warning.
            var upright = fam.FamilyCreate.NewReferencePlane(new XYZ(0, -1, 0), new XYZ(0, 1, 0), XYZ.BasisZ, null);
            // describe_family_graphics is expected to return this name on the first plane, the
            // vertical one.
            upright.Name = "Center (Left/Right)";
            var across = fam.FamilyCreate.NewReferencePlane(new XYZ(-1, 2, 0), new XYZ(1, 2, 0), XYZ.BasisZ, null);
            // Setting Defines Origin to 1 on both planes is what lets check_graphic_family locate
            // the origin where they cross and makes describe_family_graphics report definesOrigin
            // true for each.
            foreach (var plane in new[] { upright, across }) plane.get_Parameter(BuiltInParameter.DATUM_PLANE_DEFINES_ORIGIN).Set(1);
            t.Commit();
            return fam;
        }

        [Fact]
        public async Task CheckGraphicFamilyFindsTheOriginWhereTheDefiningPlanesCross()
        {
            using var revit = new RevitSession();
            Graphic(revit);

            var check = await RevitSession.Ok("check_graphic_family", "{}");
            Assert.Equal("device", (string)check["kind"]);
            Assert.True((bool)check["origin"]["found"]);
            // Concatenating the two doubles gives "0,2" when x is 0 and y is 2, so a single assert
            // checks both coordinates.
            Assert.Equal("0,2", (double)check["origin"]["point"]["x"] + "," + (double)check["origin"]["point"]["y"]);
            // The verdict is "warnings", not an error, because the offset origin is a warning and
            // this family is a detail item.
            Assert.Equal("warnings", (string)check["verdict"]);
            Assert.Contains(check["issues"], i => (string)i["code"] == "OriginOffset");

            FamilyDocs.Open(revit, "Receptacle");
            var notDetail = await RevitSession.Ok("check_graphic_family", """{"familyDocument":"Receptacle"}""");
            Assert.Contains(notDetail["issues"], i => (string)i["code"] == "NotADetailItem" && (string)i["severity"] == "error");
        }

        [Fact]
        public async Task FixGraphicFamilyAddsTheExistingSwitchUnlessItIsADryRun()
        {
            using var revit = new RevitSession();
            var fm = Graphic(revit).FamilyManager;

            // The dry run reports 2 applied changes, yet the next assert shows that DME_Existing
            // still does not exist afterwards.
            var dry = await RevitSession.Ok("fix_graphic_family", """{"dryRun":true,"fixes":["parameters"]}""");
            Assert.Equal(2, (int)dry["appliedCount"]);
            Assert.Null(fm.get_Parameter("DME_Existing"));

            await RevitSession.Ok("fix_graphic_family", """{"fixes":["parameters"]}""");
            var existing = fm.get_Parameter("DME_Existing");
            Assert.True(existing.IsInstance);
            Assert.Equal(SpecTypeId.Boolean.YesNo, existing.Definition.GetDataType());
            // DME_New is driven by the formula not(DME_Existing), so the two switches always hold
            // opposite values.
            Assert.Equal("not(DME_Existing)", fm.get_Parameter("DME_New").Formula);
        }

        [Fact]
        public async Task FlexFamilyReportsEachStatesVisibilityAndLeavesTheFamilyAsItWas()
        {
            using var revit = new RevitSession();
            var fam = Graphic(revit);
            var fm = fam.FamilyManager;
            // The setup adds an instance yes/no parameter DME_Existing, sets it to 0 in every
            // type, and draws one detail line whose visibility follows it.
            using (var t = new Transaction(fam, "switch"))
            {
                t.Start();
                var existing = fm.AddParameter("DME_Existing", GroupTypeId.Graphics, SpecTypeId.Boolean.YesNo, true);
                foreach (var type in fm.Types.Cast<FamilyType>())
                {
                    fm.CurrentType = type;
                    // FamilyManager.Set writes only to the current type, so each type is made
                    // current in turn.
                    fm.Set(existing, 0);
                }
                // The flex tool is expected to return to this first type, Std, when it is done.
                fm.CurrentType = fm.Types.Cast<FamilyType>().First();
                var line = fam.FamilyCreate.NewDetailCurve(ViewDrafting.Create(fam, ElementId.InvalidElementId), Line.CreateBound(XYZ.Zero, new XYZ(1, 0, 0)));
                // Binding the line's Visible parameter to DME_Existing leaves the line shown only
                // when the switch is true.
                fm.AssociateElementParameterToFamilyParameter(line.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM), existing);
                t.Commit();
            }

            var flexed = await RevitSession.Ok("flex_family", """{"cycleVertical":false}""");
            // Four combinations: 2 types × 2 values of DME_Existing.
            Assert.Equal(4, (int)flexed["combinationCount"]);
            // Each entry reads type/switch:count of visible elements, so the one bound line counts
            // 1 only when existing is True; ordinal sorting makes the check independent of the
            // order the tool reports in.
            Assert.Equal(new[] { "Large/False:0", "Large/True:1", "Std/False:0", "Std/True:1" },
                flexed["combinations"].Select(c => (string)c["familyType"] + "/" + (bool)c["existing"] + ":" + (int)c["visibleElementCount"]).OrderBy(s => s, System.StringComparer.Ordinal));
            Assert.Equal("Std", fm.CurrentType.Name);
            // Each type still holds 0 for DME_Existing, showing that the flex run restored every
            // value it changed.
            Assert.All(fm.Types.Cast<FamilyType>(), type => Assert.Equal(0, type.AsInteger(fm.get_Parameter("DME_Existing"))));
        }

        [Fact]
        public async Task DescribeFamilyGraphicsListsTheReferencePlanes()
        {
            using var revit = new RevitSession();
            Graphic(revit);

            // Only planes are requested, so the reply has no lines key.
            var graphics = await RevitSession.Ok("describe_family_graphics", """{"include":["planes"]}""");
            Assert.Null(graphics["lines"]);
            var planes = graphics["planes"];
            // The order matches the order the planes were created: first the upright plane on x =
            // 0, then the across plane on y = 2.
            Assert.Equal(new[] { "vertical", "horizontal" }, planes.Select(p => (string)p["orientation"]));
            Assert.Equal("Center (Left/Right)", (string)planes[0]["name"]);
            Assert.Equal(2d, (double)planes[1]["y"]);
            Assert.All(planes, p => Assert.True((bool)p["definesOrigin"]));
        }

        [Fact]
        public async Task ListFamilyConnectorsSaysAFamilyWithoutConnectorsHasNoLoad()
        {
            using var revit = new RevitSession();
            FamilyDocs.Open(revit, "Receptacle");

            var listed = await RevitSession.Ok("list_family_connectors", "{}");
            Assert.Equal(0, (int)listed["connectorCount"]);
            // The reply is expected to name type B of Receptacle.
            Assert.Equal("B", (string)listed["familyType"]);
            Assert.Contains("no connectors", (string)listed["note"]);
        }

        [Fact]
        public async Task CreateDetailLinesBindsTheVisibleParameterInAFamily()
        {
            using var revit = new RevitSession();
            var fam = Graphic(revit);
            using var t = new Transaction(fam, "switch");
            t.Start();
            var existing = fam.FamilyManager.AddParameter("DME_Existing", GroupTypeId.Graphics, SpecTypeId.Boolean.YesNo, true);
            var view = ViewDrafting.Create(fam, ElementId.InvalidElementId);
            t.Commit();

            // In a $$ raw string, {{...}} interpolates the view id while single braces stay
            // literal JSON; the one shape is a line from (0,0) to (1,0).
            var made = await RevitSession.Ok("create_detail_lines", $$"""{"familyDocument":"Graphic","viewId":{{view.Id.Value}},"visibleParameter":"DME_Existing","shapes":[{"points":[{"x":0,"y":0},{"x":1,"y":0}]}]}""");
            var line = fam.GetElement(new ElementId((long)made["shapes"][0]["ids"][0]));
            // The first id of the first shape is the new line, and its Visible parameter must now
            // be associated with DME_Existing.
            Assert.Equal(existing, fam.FamilyManager.GetAssociatedFamilyParameter(line.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM)));
        }
    }
}
